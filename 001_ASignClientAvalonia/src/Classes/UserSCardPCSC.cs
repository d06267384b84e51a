/*
 * Abstract card reader offering disposal, an ATR read and an initialisation flag that subclasses
 * set through _isInitialized.
 */
using System;

using SolviDor.Logging;

namespace ASignClientAvalonia.Classes
{
	public abstract class UserSCardPCSC : IDisposable
	{
        public bool IsInitialized => _isInitialized;

        protected bool _isInitialized = false;

        public abstract void Dispose();
        public abstract void runATR(out byte[] response);
    }
}
