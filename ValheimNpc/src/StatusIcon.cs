using UnityEngine;

namespace ValheimNpc
{
    /// <summary>Один значок над викингом (StatusIcons): картинка предмета или постройки, либо знак текстом.</summary>
    internal struct StatusIcon
    {
        public Sprite Sprite;
        public string Text;
        public Color Color;
    }
}
