/*
 * Disposable module contract whose only own member is Register.
 */
using System;

namespace Oblelor.Modules
{
    public interface IOblelorModule : IDisposable
    {
        void Register();
    }
}
