/*
 * Lists the ticket panel states: closed, compose, own, inbox and thread.
 */
namespace Quaririx.Client;

internal enum TicketView
{
    None,
    Compose,
    Own,
    Inbox,
    Thread,
}
