// Example script (stand-in for a project's script): uses the engine stand-in's obsolete API.
using Engine;

public class Hero
{
    Character body = new Character();

    public void Tick(Player player)
    {
        player.Jump();
#if FAST
        player.Speed = 2;
#else
        player.Speed = 1;
#endif
    }
}
