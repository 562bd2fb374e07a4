/*
 * Holds the data for one buildable piece; unset specials default to None and the tint to a fixed
 * colour.
 */
using UnityEngine;

namespace MELDENEX
{
    public class BuildPieceDef
    {
        public string Id;
        public string Name;
        public string Desc;
        public Ingredient[] Cost;
        public float MaxHp;
        public SnapKind Snap;
        public Vector3 Size;
        public PieceSpecial Special = PieceSpecial.None;
        public Color Tint = new Color(0.55f, 0.4f, 0.25f);
    }
}
