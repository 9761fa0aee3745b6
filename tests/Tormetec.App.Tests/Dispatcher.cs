// Placeholder for WPF's Dispatcher, which FirestoreBridge's constructor takes; the bridge calls nothing on it.
namespace System.Windows.Threading { internal sealed class Dispatcher { } }
