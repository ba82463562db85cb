/*
 * Lists the three forms the login screen can show.
 */
namespace Quaririx.Client;

internal enum LoginForm
{
    Main,
    Register,
    Forgot,
}
