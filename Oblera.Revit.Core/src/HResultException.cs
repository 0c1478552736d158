using System;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// An export failure carrying one of the <see cref="ErrorCode"/> values as its HResult, which
    /// an automation host reports as the exit code.
    /// </summary>
    public class HResultException : Exception
    {
        public HResultException(int hresult, string message) : base(message)
        {
            HResult = hresult;
        }
    }
}
