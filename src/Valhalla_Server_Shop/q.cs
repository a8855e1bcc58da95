namespace Valhalla_Server_Shop
{
    /// <summary>
    /// A two-part reply serialized by Newtonsoft.Json as {"Item1": ..., "Item2": ...}; the
    /// characters reply is (archive folder exists, characters).
    /// </summary>
    public sealed class q<T1, T2>
    {
        public q(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }
}
