namespace BelriLia.Sdk.Ui
{
    /// <summary>Sign-in notifications for the host; override what you need.</summary>
    public abstract class ElsaZaLoginCallback
    {
        public virtual void OnLoginSuccess(string userId, bool isAnonymous)
        {
        }

        public virtual void OnLoginCancelled()
        {
        }

        public virtual void OnLoginError(string errorCode, string message)
        {
        }
    }

    /// <summary>Upgrade/bind notifications for the host; override what you need.</summary>
    public abstract class ElsaZaUpgradeCallback
    {
        public virtual void OnUpgradeSuccess(string userId)
        {
        }

        public virtual void OnUpgradeCancelled()
        {
        }

        public virtual void OnUpgradeError(string errorCode, string message)
        {
        }
    }
}
