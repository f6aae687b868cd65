// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public class StudioLayout
    {
        public float Width;
        public float Height;
        public float Scale;
        public Box2 Colour;
        public Box2 Layers;
        public Box2 Material;
        public Box2 Options;
        public Box2 Properties;
        public Box2 Side;
        public Box2 Status;
        public Box2 Tools;
        public Box2 Top;
        public Box2 View;
        public static StudioLayout Make(int w, int h, float ui, bool colour, bool material, bool shaders) { throw new NotImplementedException("scaffold"); }
        public static float ScaleFor(int w, int h, float ui) { throw new NotImplementedException("scaffold"); }
    }
}
