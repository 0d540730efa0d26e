/*
 * Enumeration for a service's lifecycle.
 */
namespace LaraFree.Core;

public enum ServiceState { Stopped, Starting, Running, Stopping, Error }
