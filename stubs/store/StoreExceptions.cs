// Stands in for the errors of the Microsoft Store (Windows.Services.Store), which this machine lacks.
using System;

namespace BelriLia.Sdk
{
    /// <summary>A Store operation failed; Code names why (e.g. STORE_OPERATION_TIMEOUT, STORE_OPERATION_CANCELED).</summary>
    public class StoreOperationException : Exception
    {
        public StoreOperationException(string code, string message) : base(message)
        {
            this.Code = code;
        }

        public string Code { get; }
    }

    /// <summary>The Store cannot be used here; Code is one of the STORE_* availability codes.</summary>
    public class StoreUnavailableException : Exception
    {
        public StoreUnavailableException(string code, string message) : base(message)
        {
            this.Code = code;
        }

        public string Code { get; }
    }
}
