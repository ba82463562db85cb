/*
 * Lists the client's top-level screens, from login through realms and characters to world.
 */
namespace Quaririx.Client;

internal enum Screen
{
    Login,
    Realms,
    Characters,
    World,
}
