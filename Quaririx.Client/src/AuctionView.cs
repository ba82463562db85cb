/*
 * Lists the auction panel modes: closed, browse, sell and own listings.
 */
namespace Quaririx.Client;

internal enum AuctionView
{
    None,
    Browse,
    Sell,
    Mine,
}
