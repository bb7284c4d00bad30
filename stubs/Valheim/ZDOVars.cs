// Stand-in for the game's ZDOVars: the stable hashes of the ZDO keys that pieces and creatures share.
public static class ZDOVars
{
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
}
