/*
 * Declares one lookup that returns an object for a requested Type.
 */
using System;

namespace Brireria.Base.Threading.Examples;

public interface IServiceProvider
{
    object GetService(Type serviceType);
}
