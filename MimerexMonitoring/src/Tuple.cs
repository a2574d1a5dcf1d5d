namespace Mimerex.Monitoring
{
    /// <summary>
    /// A pair with First and Second, as EventReader's private mode intervals use it; it hides
    /// System.Tuple inside Mimerex.Monitoring.
    /// </summary>
    internal class Tuple<T1, T2>
    {
        public T1 First;
        public T2 Second;

        public Tuple(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }
    }
}
