/*
 * Declares the callbacks a host implements to receive connection status, titled messages, upload
 * or download progress, idle and version-update notices, plus a network-availability flag.
 */
namespace DorteNo.Interface
{
    internal interface IEnvironmentManager
    {
        bool IsNetworkAvailable { get; }

        void ConnectionStatus(object sender, bool usbConnected, bool serverConnected);
        void PostMessage(string title, string message);
        void UpdateProgressBar(object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage);
        void NotifyIdle(object sender);
        void NotifyVersionUpdate(object sender);
    }
}
