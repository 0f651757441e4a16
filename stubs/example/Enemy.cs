// Example script (stand-in for a project's script): uses the engine stand-in's obsolete API.
using Engine;

public class Enemy
{
    public float Chase(Player target)
    {
        target.Crouch();
        return target.Speed;
    }
}
