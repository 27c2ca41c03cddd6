// Stand-in for System.Deployment.Application (ClickOnce; not in Mono). This program is never
// network-deployed here: IsNetworkDeployed is false and CurrentDeployment throws, as ClickOnce
// does for an application that was not installed by it. Written from BelreVex's callers.
using System;
using System.ComponentModel;

namespace System.Deployment.Application
{
    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message) : base(message) { }
    }

    public class UpdateCheckInfo
    {
        internal UpdateCheckInfo(bool updateAvailable, Version availableVersion)
        {
            UpdateAvailable = updateAvailable;
            AvailableVersion = availableVersion;
        }

        public bool UpdateAvailable { get; }
        public Version AvailableVersion { get; }
    }

    public class DeploymentProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal DeploymentProgressChangedEventArgs(int percent, long bytesCompleted, long bytesTotal)
            : base(percent, null)
        {
            BytesCompleted = bytesCompleted;
            BytesTotal = bytesTotal;
        }

        public long BytesCompleted { get; }
        public long BytesTotal { get; }
    }

    public delegate void DeploymentProgressChangedEventHandler(object sender, DeploymentProgressChangedEventArgs e);

    public sealed class ApplicationDeployment
    {
        private const string NotDeployed = "La aplicación no fue instalada por ClickOnce (no está desplegada en red).";

        private ApplicationDeployment() { }

        public static bool IsNetworkDeployed { get { return false; } }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException(NotDeployed); }
        }

        // No instance exists outside a ClickOnce install; these members can only report that.
        public Version CurrentVersion { get { throw new InvalidDeploymentException(NotDeployed); } }
        public string DataDirectory { get { throw new InvalidDeploymentException(NotDeployed); } }
        public event DeploymentProgressChangedEventHandler UpdateProgressChanged;
        public event AsyncCompletedEventHandler UpdateCompleted;
        public UpdateCheckInfo CheckForDetailedUpdate() { throw new InvalidDeploymentException(NotDeployed); }
        public bool CheckForUpdate() { throw new InvalidDeploymentException(NotDeployed); }
        public bool Update() { throw new InvalidDeploymentException(NotDeployed); }
        public void UpdateAsync() { throw new InvalidDeploymentException(NotDeployed); }
    }
}
