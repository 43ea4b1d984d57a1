/*
 * Pairs a service type with the concrete type built for it.
 */
using System;

namespace LorveDor.Installer.Container;

public record struct ServiceDescriptor(Type ServiceType, Type ImplementationType);
