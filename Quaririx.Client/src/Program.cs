/*
 * Starts the client app with the command-line arguments and, if it throws, writes the exception
 * text to client.log beside the executable, ignoring any error from that write.
 */
namespace Quaririx.Client;

internal static class Program
{
    private static void Main(string[] args)
    {
        try
        {
            var app = new ClientApp();
            app.Run(args);
        }
        catch (Exception ex)
        {
            try
            {
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "client.log"), ex.ToString());
            }
            catch
            {
            }
        }
    }
}
