namespace System.Windows.Threading { internal sealed class Dispatcher { } }
