using System.Collections.ObjectModel;

namespace HybridProviderInstaller
{
    /// <summary>
    /// One step of an install or uninstall, as the results list shows it.
    /// </summary>
    public class RunProcessResult
    {
        public string Subject { get; set; }
        public string Message { get; set; }
        public bool Succeeded { get; set; }
    }

    /// <summary>
    /// The steps' results, watched by the results list.
    /// </summary>
    public class ResultCollection : ObservableCollection<RunProcessResult>
    {
    }
}
