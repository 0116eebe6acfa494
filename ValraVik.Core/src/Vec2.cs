using System;
using Newtonsoft.Json;

namespace ValraVik.Core {
    public struct Vec2 {
        /// <summary>
        /// both coordinates are required, so JSON missing either fails to deserialize.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public float X; [JsonProperty(Required = Required.Always)] public float Y;
        public Vec2(float x,float y){X=x;Y=y;}
        public static Vec2 operator +(Vec2 a,Vec2 b)=>new Vec2(a.X+b.X,a.Y+b.Y);
        public static Vec2 operator -(Vec2 a,Vec2 b)=>new Vec2(a.X-b.X,a.Y-b.Y);
        public static Vec2 operator *(Vec2 a,float scale)=>new Vec2(a.X*scale,a.Y*scale);
        public float Length()=>(float)Math.Sqrt(X*X+Y*Y);
        /// <summary>
        /// near-zero vectors return (0,-1) instead of dividing by a tiny length.
        /// </summary>
        public Vec2 Normalized(){float l=Length(); return l>1e-5f?this*(1/l):new Vec2(0,-1);}
        public static float Distance(Vec2 a,Vec2 b)=>(a-b).Length();
    }
}
