/*
 * Lists the mail panel states: closed, mailbox, reading and composing.
 */
namespace Quaririx.Client;

internal enum MailView
{
    None,
    Box,
    Read,
    Compose,
}
