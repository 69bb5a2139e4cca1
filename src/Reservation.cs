/*
 * Defines the JSON payloads used to create, edit, cancel and filter table reservations and
 * banquets. A Reservation carries its client and pre-ordered items. An EditReservation is keyed by
 * reserve_uuid, and its items carry a Delete flag. A CancelReservationRequest pairs the reserve id
 * with the host's CancelReason. A Filter narrows a list by tables, a date range and status codes.
 * Properties without a JsonProperty attribute go out under their C# names, so "Type", "Date" and
 * "Comment" keep their capital letters on the wire.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>
    /// Reserve and Banquet are pinned to 0 and 1. Those are the numbers Newtonsoft writes for this
    /// enum under its default settings, so reordering the members would not change the wire value.
    /// </summary>
    public enum ReservationType
    {
        Reserve = 0,
        Banquet = 1
    }

    /// <summary>
    /// Members without explicit values count from 0 in declaration order. The Description
    /// attributes hold display labels only, and Newtonsoft ignores them when serializing.
    /// </summary>
    public enum ReservStatusCode
    {
        [Description("В работе")] Active,
        [Description("Опаздывают")] Late,
        [Description("Закрыт")] Completed,
        [Description("Отменен")] Canceled
    }

    /// <summary>
    /// Start sits at 2 here, so Completed is 3 in this enum but 2 in ReservStatusCode. A status
    /// number has to be read with the enum that matches the reserve's type.
    /// </summary>
    public enum BanquetStatusCode
    {
        [Description("В работе")] Active,
        [Description("Опаздывают")] Late,
        [Description("Начался")] Start,
        [Description("Закрыт")] Completed,
        [Description("Отменен")] Canceled
    }

    /// <summary>
    /// Canceled comes before Completed here, as 3 and 4. In BanquetStatusCode the order is
    /// Completed 3, Canceled 4, so the same number means different statuses in the two enums.
    /// </summary>
    public enum ReservationFilterStatusCode
    {
        [Description("В работе")] Active,
        [Description("Опаздывают")] Late,
        [Description("Уже пришли")] Start,
        [Description("Не пришли")] Canceled,
        [Description("Закрыты")] Completed
    }

    /// <summary>
    /// The 2.0 create_reservation payload; brand and reserve are the fields of the socket's
    /// "Reservation" message.
    /// </summary>
    public class Reservation
    {
        /// <summary>
        /// Collections start as empty arrays, so a payload with nothing set serializes them as []
        /// rather than null.
        /// </summary>
        [JsonProperty("table_id_list")]
        public Guid[] TablesIds { get; set; } = new Guid[0];
        public ReservationType? Type { get; set; }
        /// <summary>
        /// The date and the time of day travel as two separate nullable fields. One that was never
        /// set serializes as null.
        /// </summary>
        public DateTime? Date { get; set; }
        public TimeSpan? Time { get; set; }
        [JsonProperty("server_time")]
        public DateTime? ServerTime { get; set; }
        [JsonProperty("guest_count")]
        public int? GuestCount { get; set; }
        public int? Duration { get; set; }
        public string Comment { get; set; }
        public ResvOrder[] Orders { get; set; } = new ResvOrder[0];
        public ResvClient Client { get; set; }
        [JsonProperty("waiter_id")]
        public Guid? WaiterId { get; set; }
        /// <summary>
        /// These lowercase names serialize as "brand" and "reserve". Because reserve is typed
        /// object, whatever value is assigned is written out in its own shape.
        /// </summary>
        public Dictionary<string, string> brand { get; set; }
        public object reserve { get; set; }
    }

    public class ResvClient
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public DateTime? Birthday { get; set; }
        public Gender? Gender { get; set; }
        /// <summary>
        /// This serializes as "Consent_pd", while EditReservation writes its consent flag as
        /// "consent_pd" through a JsonProperty attribute.
        /// </summary>
        public bool? Consent_pd { get; set; }
    }

    public class ResvOrder
    {
        public ResvItem[] Items { get; set; } = new ResvItem[0];
    }

    public class ResvItem
    {
        public string Number { get; set; }
        public decimal? Quantity { get; set; }
        public Modificator[] Modificators { get; set; } = new Modificator[0];
    }

    public class Modificator
    {
        public string Id { get; set; }
        /// <summary>
        /// Quantity is a plain int here, unlike ResvItem's nullable decimal, so an unset modifier
        /// quantity is sent as 0.
        /// </summary>
        public int Quantity { get; set; }
    }

    public class EditReservation
    {
        [JsonProperty("reserve_uuid")]
        public Guid Id { get; set; }
        public ReservationType? Type { get; set; }
        public EditOrderGroup[] Orders { get; set; } = new EditOrderGroup[0];
        [JsonProperty("table_id_list")]
        public Guid[] TablesIds { get; set; } = new Guid[0];
        public string Comment { get; set; }
        [JsonProperty("waiter_id")]
        public Guid? WaiterId { get; set; }
        [JsonProperty("guest_count")]
        public int? GuestCount { get; set; }
        public DateTime? Date { get; set; }
        public TimeSpan? Time { get; set; }
        public int? Duration { get; set; }
        [JsonProperty("consent_pd")]
        public bool? ConsentPd { get; set; }
    }

    public class EditOrderGroup
    {
        public EditItem[] Items { get; set; } = new EditItem[0];
    }

    public class EditItem
    {
        /// <summary>
        /// Delete defaults to false, so an item sent without setting it is kept rather than
        /// removed. Quantity is a non-nullable decimal here, unlike ResvItem's nullable one.
        /// </summary>
        public bool Delete { get; set; }
        public string Number { get; set; }
        public decimal Quantity { get; set; }
        public Modificator[] Modificators { get; set; } = new Modificator[0];
    }

    public class CancelReservationRequest
    {
        [JsonProperty("reserve_uuid")]
        public Guid ReserveId { get; set; }
        [JsonProperty("reserve_cancel_reason_code")]
        public CancelReason CancelReasonCode { get; set; }
    }

    public class Filter
    {
        [JsonProperty("table_id_list")]
        public Guid[] TablesIds { get; set; } = new Guid[0];
        [JsonProperty("date_from")]
        public DateTime? DateFrom { get; set; }
        [JsonProperty("date_to")]
        public DateTime? DateTo { get; set; }
        public bool? Fiscale { get; set; }
        public bool? Reserve { get; set; }
        [JsonProperty("status_code")]
        public ReservationFilterStatusCode[] StatusCode { get; set; } = new ReservationFilterStatusCode[0];
    }
}
