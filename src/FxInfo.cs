namespace TrollPack
{
    // One menu entry: the effect, its button text, whether it is marked " *", and whether the
    // duration slider applies to it.
    internal class FxInfo
    {
        public readonly Fx Id;
        public readonly string Name;
        public readonly bool Experimental;
        public readonly bool UsesDuration;

        public FxInfo(Fx id, string name, bool experimental, bool usesDuration)
        {
            Id = id;
            Name = name;
            Experimental = experimental;
            UsesDuration = usesDuration;
        }
    }
}
