/*
 * Holds a title text and a container Transform, with no logic.
 */
using TMPro;
using UnityEngine;

public class CategoryLink : MonoBehaviour
{
    public TMP_Text categoryTitle;
    public Transform gameContainer;
}
