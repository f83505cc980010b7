namespace ZALNERO.Atlas.Interface
{
    using System;

    /// <summary>
    /// Event arguments with one value, passed by value across remoting.
    /// </summary>
    [Serializable]
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T parameter)
        {
            this.Parameter = parameter;
        }

        public T Parameter { get; }
    }

    /// <summary>
    /// Event arguments with two values, passed by value across remoting.
    /// </summary>
    [Serializable]
    public class GenericEventArgs<T1, T2> : EventArgs
    {
        public GenericEventArgs(T1 parameter, T2 parameter2)
        {
            this.Parameter = parameter;
            this.Parameter2 = parameter2;
        }

        public T1 Parameter { get; }

        public T2 Parameter2 { get; }
    }
}
