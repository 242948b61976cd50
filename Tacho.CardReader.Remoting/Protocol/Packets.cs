/*
 * Defines the packets sent over the signed link. System.Text.Json writes each listed derived type
 * with a discriminator taken from its class name, so a PacketBase can be serialized and read back
 * as its real type. Status carries reader slot states. The packets about one card name it by the
 * pair CompanyId and Imei. Connected and TransmitResponse also carry an error code, whose None
 * member is its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using CardReader.Shared;

namespace Tacho.CardReader.Remoting.Protocol
{
    /// <summary>
    /// Base of every packet on the link; the discriminator names the packet's type.
    /// </summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(Status), nameof(Status))]
    [JsonDerivedType(typeof(Connect), nameof(Connect))]
    [JsonDerivedType(typeof(Connected), nameof(Connected))]
    [JsonDerivedType(typeof(Transmit), nameof(Transmit))]
    [JsonDerivedType(typeof(TransmitResponse), nameof(TransmitResponse))]
    [JsonDerivedType(typeof(Release), nameof(Release))]
    [JsonDerivedType(typeof(UpdateCardCompany), nameof(UpdateCardCompany))]
    public abstract class PacketBase
    {
    }

    public sealed class PacketEnvelope
    {
        /// <summary>
        /// The sender's identity.
        /// </summary>
        public Guid Identity { get; set; }
        public PacketBase Packet { get; set; }
    }

    /// <summary>
    /// Every reader slot's state, sent to the peers.
    /// </summary>
    public sealed class Status : PacketBase
    {
        public List<ReaderState> Readers { get; set; }
    }

    public static class StatusEx
    {
        /// <summary>
        /// ToList builds a new list, so later changes to the source collection don't alter the
        /// packet.
        /// </summary>
        public static Status ToStatus(this ICollection<ReaderState> states)
        {
            return new Status { Readers = states.ToList() };
        }
    }

    public sealed class Connect : PacketBase
    {
        public int CompanyId { get; set; }
        public ulong Imei { get; set; }
    }

    public enum ConnectError
    {
        /// <summary>
        /// None is 0, so an Error left unset reads as no error. The serializer is called without
        /// options, so the enum goes through JSON as its number.
        /// </summary>
        None,
        NoCard
    }

    public sealed class Connected : PacketBase
    {
        public int CompanyId { get; set; }
        public ulong Imei { get; set; }
        /// <summary>
        /// byte[] values travel through JSON as Base64 strings.
        /// </summary>
        public byte[] Atr { get; set; }
        public ConnectError Error { get; set; }
    }

    public sealed class Transmit : PacketBase
    {
        public int CompanyId { get; set; }
        public ulong Imei { get; set; }
        public byte[] Apdu { get; set; }
    }

    public enum TransmitError
    {
        None,
        NoCard
    }

    public sealed class TransmitResponse : PacketBase
    {
        public int CompanyId { get; set; }
        public ulong Imei { get; set; }
        public byte[] Request { get; set; }
        public byte[] Response { get; set; }
        public TransmitError Error { get; set; }
    }

    public sealed class Release : PacketBase
    {
        public int CompanyId { get; set; }
        public ulong Imei { get; set; }
    }

    public sealed class UpdateCardCompany : PacketBase
    {
        public List<CardCompany> Items { get; set; }
    }

    public sealed class CardCompany
    {
        public byte[] Identifier { get; set; }
        public int CompanyId { get; set; }
    }
}
