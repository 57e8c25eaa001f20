/*
 * Groups a connection method, an FL5 device network and an Internet flag into one immutable value.
 */
namespace DorreRel.Core.Models;

public sealed record ConnectionInfo(ConnectionMethod Method, Fl5DeviceNetwork DeviceNetwork, bool Internet);
