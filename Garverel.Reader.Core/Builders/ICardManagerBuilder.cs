/*
 * Contract for assembling a complete card manager over a given byte stream.
 */
namespace Garverel.Reader.Core.Builders
{
    using Facades;
    using Wrapers;

    public interface ICardManagerBuilder
    {
        ICardManager BuildCardManager(IStream stream);
    }
}
