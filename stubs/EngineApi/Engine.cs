// Stand-in for the engine's API: obsolete types and members beside their replacements.
using System;

namespace Engine
{
    [Obsolete("Use Player instead -> Player")]
    public class Character
    {
    }

    public class Player
    {
        [Obsolete("Use Leap instead -> Leap")]
        public void Jump() { }

        public void Leap() { }

        [Obsolete("-> Velocity")]
        public float Speed { get; set; }

        public float Velocity { get; set; }

        [Obsolete("Going away")]
        public void Crouch() { }

        [Obsolete("-> Land")]
        internal void Fall() { }
    }
}
