/*
 * Pairs a Type with a factory that builds an object from an IServiceProvider.
 */
using System;

namespace Brireria.Base.Threading.Examples;

public class ServiceDescriptor
{
    public Type ServiceType { get; set; }
    public Func<IServiceProvider, object> Factory { get; set; }
}
