/*
 * Immutable snapshot of one reader slot. Its values are set once through the constructor and have
 * only getters, so none can change after creation.
 */
namespace CardReader.Shared
{
    /// <summary>
    /// One reader slot as peers see it.
    /// </summary>
    public sealed class ReaderState
    {
        public string Name { get; }
        public bool IsInserted { get; }
        public string Id { get; }
        public int CompanyId { get; }
        public ulong Imei { get; }

        public ReaderState(string name, bool isInserted, string id, int companyId, ulong imei)
        {
            Name = name;
            IsInserted = isInserted;
            Id = id;
            CompanyId = companyId;
            Imei = imei;
        }
    }
}
