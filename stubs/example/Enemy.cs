using Engine;

public class Enemy
{
    public float Chase(Player target)
    {
        target.Crouch();
        return target.Speed;
    }
}
