namespace Zennenex.Kernal.Utity
{
    /// <summary>An axis paired with its target position, for grouping moves by controller.</summary>
    public class g<T0, T1>
    {
        public g(T0 axis, T1 pos)
        {
            Axis = axis;
            Pos = pos;
        }

        public T0 Axis { get; }

        public T1 Pos { get; }
    }
}
