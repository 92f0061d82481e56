/*
 * Plain [Serializable] records for the game and category list, whose public field names match the
 * JSON keys exactly, e.g. display_name and exe_path; enabled starts as true.
 */
using System;

[Serializable]
public class GameData
{
    public string name;
    public string display_name;
    public string description;
    public string[] exe_path;
    public string category;
    public string version;
    public bool enabled = true;
}

[Serializable]
public class CategoryData
{
    public string name;
    public ColorData colors;
}

[Serializable]
public class ColorData
{
    public int[] bottom_left;
    public int[] middle;
    public int[] top_right;
}

[Serializable]
public class GameDataList
{
    public GameData[] games;
    public CategoryData[] categories;
}
