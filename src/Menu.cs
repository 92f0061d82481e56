/*
 * Marks a GameObject as a menu that MenuManager collects and toggles.
 */
using UnityEngine;

public class Menu : MonoBehaviour
{
    public string menuName;
}
