/*
 * Reads one file from a card by sending a select command and then a read command through the card
 * agent. It returns the raw read response only when the status each reply yields through
 * GetResponseStatus is 0x9000.
 */
using Garverel.Reader.Core.Models;
using System;
using System.Threading.Tasks;
using Jalterex.Logging;

namespace Garverel.Reader.Core.Facades
{
    public class FileReader : IFileReader
    {
        private static readonly ILog Log = LogManager.GetLogger<FileReader>();

        private const int SuccessfulExecution = 0x9000;

        public async Task<byte[]> ReadFileAsync(ICardAgent cardAgent, byte[] selectCommand, byte[] readCommand)
        {
            try
            {
                // If the select fails, the read is never sent. Null is the only failure signal
                // callers see.
                int? responseStatus = (await cardAgent.TransmitApdu(selectCommand)).Data.GetResponseStatus();

                if (responseStatus != SuccessfulExecution)
                {
                    return null;
                }

                var readResponse = await cardAgent.TransmitApdu(readCommand);

                responseStatus = readResponse.Data.GetResponseStatus();

                if (responseStatus != SuccessfulExecution)
                {
                    return null;
                }

                return readResponse.Data;
            }
            catch (TaskCanceledException)
            {
                Log.Error($"[{cardAgent.Address}] Failed to fetch card id.");

                return null;
            }
        }
    }
}
