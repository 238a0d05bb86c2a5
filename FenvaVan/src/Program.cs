/*
 * Hands the process to the Windows service controller, running one service instance.
 */
using System.ServiceProcess;

namespace FenvaVan {
    static class Program {
        static void Main() {
            ServiceBase.Run(new ServiceBase[] { new FenvaVan() });
        }
    }
}
