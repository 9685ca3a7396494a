using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Wireless Microphone System Updater")]
[assembly: AssemblyCompany("WirelessMicrophoneSystem")]
[assembly: AssemblyProduct("WirelessmicrophoneSystemUpdater")]
[assembly: AssemblyCopyright("")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("Tests")]
