/*
 * Builds a 32x32 die sprite in code once and returns the cached sprite on later calls. Each of the
 * three faces is a parallelogram given by an origin and two edge vectors. Every pixel centre is
 * mapped into each face's (u, v) space, and the first face that contains it sets its colour, with
 * pips drawn as circles in that space. A second pass outlines filled pixels that border empty
 * ones, then writes the rows into a point-filtered texture, flipping them because the grid runs
 * top down.
 */
using UnityEngine;

namespace PeglinRelicRerolls
{
    // Paints an isometric die for the HUD reroll marker. The die fills the full
    // 32x32 pixels: top corner at (16, 1.5), side corners at x 2 and 30, y 8.5,
    // bottom corner at (16, 15.5), with sides 15 pixels tall. Lit top, shaded
    // sides, dark outline: top 1 pip, left 2, right 3.
    internal static class DieSprite
    {
        private const int Size = 32;

        private static readonly Color TopColor = new Color32(234, 92, 112, 255);
        private static readonly Color LeftColor = new Color32(170, 30, 52, 255);
        private static readonly Color RightColor = new Color32(214, 50, 72, 255);
        private static readonly Color OutlineColor = new Color32(64, 14, 24, 255);
        private static readonly Color PipColor = new Color32(255, 250, 244, 255);

        private static Sprite _sprite;

        public static Sprite Get()
        {
            if (_sprite != null)
            {
                return _sprite;
            }
            // Derived corners: top (16, 1.5), left (2, 8.5), right (30, 8.5) and bottom (16,
            // 15.5). The side faces hang sideHeight below the left and bottom corners and reach y
            // 30.5.
            const float centreX = 16f;
            const float topY = 1.5f;
            const float halfWidth = 14f;
            const float sideHeight = 15f;
            Vector2 bottom = new Vector2(centreX, topY + halfWidth);
            Vector2 left = new Vector2(centreX - halfWidth, topY + halfWidth * 0.5f);
            Vector2 right = new Vector2(centreX + halfWidth, left.y);
            Vector2 top = new Vector2(centreX, topY);
            Vector2 sideEdge = new Vector2(0f, sideHeight);
            // Order matters, because the loop takes the first face that contains a pixel. On
            // shared edges the top face wins over the sides, and the left face wins over the
            // right.
            Face[] faces = new[]
            {
                new Face
                {
                    Origin = top, EdgeU = right - top, EdgeV = left - top, Color = TopColor,
                    Pips = new[] { new Vector2(0.5f, 0.5f) }, PipRadius = 0.17f,
                },
                new Face
                {
                    Origin = left, EdgeU = bottom - left, EdgeV = sideEdge, Color = LeftColor,
                    Pips = new[] { new Vector2(0.28f, 0.28f), new Vector2(0.72f, 0.72f) }, PipRadius = 0.13f,
                },
                new Face
                {
                    Origin = bottom, EdgeU = right - bottom, EdgeV = sideEdge, Color = RightColor,
                    Pips = new[] { new Vector2(0.75f, 0.22f), new Vector2(0.5f, 0.5f), new Vector2(0.25f, 0.78f) },
                    PipRadius = 0.12f,
                },
            };
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color[,] colors = new Color[Size, Size];
            bool[,] filled = new bool[Size, Size];
            // Rows run top down here; the texture's rows run bottom up.
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    colors[column, row] = clear;
                    // Each pixel is tested at its centre. Pixels whose centre lies outside every
                    // face stay transparent.
                    Vector2 point = new Vector2(column + 0.5f, row + 0.5f);
                    foreach (Face face in faces)
                    {
                        Vector2 uv = face.ToFace(point);
                        // A value outside 0..1 on either axis means the pixel lies beyond this
                        // face's parallelogram.
                        if (uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f)
                        {
                            continue;
                        }
                        Color c = face.Color;
                        foreach (Vector2 pip in face.Pips)
                        {
                            // The pip test runs in face space, so pips stretch with the face. For
                            // example, the top face's centre maps to (0.5, 0.5), which is inside
                            // its 0.17 radius.
                            if ((uv - pip).sqrMagnitude <= face.PipRadius * face.PipRadius)
                            {
                                c = PipColor;
                            }
                        }
                        colors[column, row] = c;
                        filled[column, row] = true;
                        break;
                    }
                }
            }
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    Color paint = colors[column, row];
                    // Only filled pixels can become outline; an empty neighbour or the texture
                    // border makes them edge pixels.
                    if (filled[column, row] && IsEdge(filled, column, row))
                    {
                        paint = OutlineColor;
                    }
                    // Grid row 0 is the top row, so it is written to texture row 31.
                    texture.SetPixel(column, Size - 1 - row, paint);
                }
            }
            texture.Apply();
            // Setting pixels per unit equal to Size makes the sprite one world unit across, with
            // its pivot at the centre.
            _sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), Size);
            _sprite.name = "PeglinRelicRerollsDie";
            return _sprite;
        }

        private static bool IsEdge(bool[,] filled, int x, int y)
        {
            // The border checks come first and short-circuit, so the neighbour lookups never index
            // outside the array.
            return x == 0 || y == 0 || x == Size - 1 || y == Size - 1
                || !filled[x - 1, y] || !filled[x + 1, y]
                || !filled[x, y - 1] || !filled[x, y + 1];
        }

        private struct Face
        {
            public Vector2 Origin;
            public Vector2 EdgeU;
            public Vector2 EdgeV;
            public Color Color;
            public Vector2[] Pips;
            public float PipRadius;

            // Position within the face as (u, v) in 0..1.
            public Vector2 ToFace(Vector2 point)
            {
                // Solves point = Origin + u*EdgeU + v*EdgeV by Cramer's rule. On the top face,
                // point (16, 8.5) gives o (0, 7), EdgeU (14, 7), EdgeV (-14, 7) and det 196, so u
                // = 98/196 = 0.5 and v = 98/196 = 0.5.
                Vector2 o = point - Origin;
                float det = EdgeU.x * EdgeV.y - EdgeV.x * EdgeU.y;
                return new Vector2(
                    (o.x * EdgeV.y - EdgeV.x * o.y) / det,
                    (EdgeU.x * o.y - o.x * EdgeU.y) / det);
            }
        }
    }
}
