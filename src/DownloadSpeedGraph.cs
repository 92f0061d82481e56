/*
 * Draws a rolling line graph of download speeds on a sprite shape spline. Clear lays out
 * pointsCount flat points. AddSpeedPoint keeps at most pointsCount recent speeds, dropping the
 * oldest when full, and redraws every stored speed as a height relative to the largest one. That
 * maximum is shown as a formatted per-second label.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.U2D;

public class DownloadSpeedGraph : MonoBehaviour
{
    public int pointsCount = 100;
    public float width = 1;
    public SpriteShapeController spriteShapeController;
    public TMP_Text downloadSpeedMax;
    public Vector2 size;
    private readonly List<float> downloadSpeeds = new List<float>();
    private float maxSpeed;

    private void Start()
    {
        Clear();
    }

    public void Clear()
    {
        downloadSpeeds.Clear();
        spriteShapeController.spline.Clear();
        
        for (int i = 0; i < pointsCount; i++)
        {
            // Points are spaced size.x apart and centred on zero, e.g. 100 points at 0.1 run from
            // -5 to 4.9.
            Vector3 pos = new Vector3((i - (pointsCount / 2f)) * size.x, 0, 0);
            
            spriteShapeController.spline.InsertPointAt(i, pos);
            spriteShapeController.spline.SetHeight(i, 0);
        }
    }

    public void AddSpeedPoint(float speed)
    {
        // Si on atteint la limite de points, retirer le plus ancien
        if (downloadSpeeds.Count >= pointsCount)
        {
            downloadSpeeds.RemoveAt(0);
        }
        else
        {
            // A point is inserted only while the spline has fewer than pointsCount, which stays
            // false after Clear has laid out all of them.
            int i = spriteShapeController.spline.GetPointCount();
            if (i < pointsCount)
            {
                Vector3 pos = new Vector3((i - (pointsCount / 2f)) * size.x, 0, 0);
                spriteShapeController.spline.InsertPointAt(i, pos);
            }
        }
        
        // Ajouter la nouvelle vitesse
        downloadSpeeds.Add(speed);
        
        // Mettre à jour la vitesse maximale
        maxSpeed = downloadSpeeds.Max();
        downloadSpeedMax.text = Utilities.FormatBytes((long)maxSpeed) + "/s";

        // Mettre à jour le Sprite Shape
        UpdateSpriteShape();
    }

    private void UpdateSpriteShape()
    {
        for (int i = 0; i < downloadSpeeds.Count; i++)
        {
            // Heights are scaled to the current maximum, so the fastest sample reaches size.y and
            // 2 MB/s against a 4 MB/s maximum sits at half height; when every speed is zero the
            // line stays flat.
            var height = maxSpeed > 0 ? (downloadSpeeds[i] / maxSpeed) * size.y : 0;
            spriteShapeController.spline.SetPosition(i, new Vector3((i - (pointsCount / 2f)) * size.x, height, 0));
            // Every point except the newest gets the line width.
            if (i < downloadSpeeds.Count - 1)
                spriteShapeController.spline.SetHeight(i, width);
        }

        spriteShapeController.BakeMesh();
    }
}
