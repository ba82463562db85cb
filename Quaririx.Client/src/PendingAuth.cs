/*
 * Lists which account request, if any, is awaiting a reply.
 */
namespace Quaririx.Client;

internal enum PendingAuth
{
    None,
    Login,
    Register,
    Recover,
    ResetPassword,
}
