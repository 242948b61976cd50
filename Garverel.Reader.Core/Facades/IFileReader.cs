/*
 * Contract for reading a file from a card through its agent, given a select command and a read
 * command.
 */
namespace Garverel.Reader.Core.Facades
{
    using System.Threading.Tasks;
    using Models;

    public interface IFileReader
    {
        Task<byte[]> ReadFileAsync(ICardAgent cardAgent, byte[] selectCommand, byte[] readCommand);
    }
}
