namespace ZALNERO.Atlas.Example
{
    using System;
    using System.Threading;
    using ZALNERO.Atlas.Adapter;

    /// <summary>
    /// Plays an application of the suite: connects to the hub as the application with the guid given
    /// on the command line and prints what the adapter found.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var adapter = new AdapterModel(args[0]).Adapter;
            Console.WriteLine($"ConnectionError: {adapter.ConnectionError}");
            Console.WriteLine($"Clinic {adapter.CurrentClinic?.Id}, user {adapter.CurrentUser?.Id}, examiner {adapter.CurrentExaminer?.Id}, patient {adapter.CurrentPatient?.Id}, session {adapter.CurrentSession?.Id}");
            ((IDisposable)adapter).Dispose();
        }
    }
}
