// Stand-in for the host application's start-up: registers the code-page encodings that ExcelDataReader needs
// on .NET (it asks for code page 1252 when a reader is made). Runs when this assembly is first used.
using System.Runtime.CompilerServices;
using System.Text;

namespace InovarServices
{
    internal static class HostStartup
    {
        [ModuleInitializer]
        internal static void Iniciar()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
