// Stand-in for the POS front host's SDK data types (Resto.Front.Api.Data.*): the interfaces the
// plug-in reads, each with only the members it uses, and plain data classes behind them that the
// in-memory host (Host.cs) and tests fill.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
    }

    public interface ICredentials
    {
        IUser User { get; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public string Pin { get; set; }
    }

    public class Credentials : ICredentials
    {
        public IUser User { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { string Name { get; } }
    public interface ICurrency { string IsoName { get; } }

    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        string IikoUid { get; }
        ICurrency Currency { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        ITerminal MainTerminal { get; }
    }

    public class PointOfSale : IPointOfSale { public string Name { get; set; } }
    public class Currency : ICurrency { public string IsoName { get; set; } }

    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; set; } = Guid.NewGuid();
        public string IikoUid { get; set; }
        public ICurrency Currency { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ITerminal MainTerminal { get; set; }
        public List<Terminal> Terminals { get; set; } = new List<Terminal>();
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        int SeatingCapacity { get; }
        bool IsActive { get; }
        IRestaurantSection RestaurantSection { get; }
    }

    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        ITerminalsGroup TerminalsGroup { get; }
        IReadOnlyList<ITable> Tables { get; }
        bool FiscalChequeBeforePaymentEnabled { get; }
    }

    public interface ITableElement
    {
        ITable Table { get; }
        int X { get; }
        int Y { get; }
        int Z { get; }
        int Angle { get; }
        int Width { get; }
        int Height { get; }
    }

    public interface ISectionSchema
    {
        int Width { get; }
        int Height { get; }
        IReadOnlyList<ITableElement> TableElements { get; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public string Name { get; set; }
        public int SeatingCapacity { get; set; }
        public bool IsActive { get; set; } = true;
        public IRestaurantSection RestaurantSection { get; set; }
    }

    public class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
        public ISectionSchema Schema { get; set; }
    }

    public class TableElement : ITableElement
    {
        public ITable Table { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Angle { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class SectionSchema : ISectionSchema
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public IReadOnlyList<ITableElement> TableElements { get; set; } = new List<ITableElement>();
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        string Description { get; }
        bool IsActive { get; }
        decimal Price { get; }
        IPointOfSale PointOfSale { get; }
    }

    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProduct> Products { get; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Number { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; } = true;
        public decimal Price { get; set; }
        public IPointOfSale PointOfSale { get; set; }
    }

    public class HierarchicalMenu : IHierarchicalMenu
    {
        public IReadOnlyList<IProduct> Products { get; set; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External }
    public enum PaymentStatus { New, WaitingForExternalPayment, Processed }

    public interface IPaymentType
    {
        Guid Id { get; }
        PaymentTypeKind Kind { get; }
        string Name { get; }
        string Code { get; }
    }

    public interface IOrganizationDetailsInfo { string Code { get; } }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        IOrganizationDetailsInfo OrganizationDetailsInfo { get; }
        bool IsProcessedExternally { get; }
        bool IsOuterPayment { get; }
        int? ExternalRevisionId { get; }
        string ExternalData { get; }
        PaymentStatus Status { get; }
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public PaymentTypeKind Kind { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
    }

    public class OrganizationDetailsInfo : IOrganizationDetailsInfo { public string Code { get; set; } }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public IOrganizationDetailsInfo OrganizationDetailsInfo { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsOuterPayment { get; set; }
        public int? ExternalRevisionId { get; set; }
        public string ExternalData { get; set; }
        public PaymentStatus Status { get; set; }
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        public string CustomData { get; set; }
        public string GetCustomData() => CustomData;
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum ReserveStatus { Active, Timeout, Started, Finished, Closed }
    public enum CancelReason { ClientNotAppeared, ClientRefused, Other }
    public enum Gender { NotSpecified, Male, Female }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public interface IClient : IClientStub
    {
        Guid Id { get; }
        string Name { get; }
        string Phone { get; }
        IReadOnlyList<PhoneDto> Phones { get; }
        DateTime? BirthDate { get; }
        Gender Gender { get; }
        bool ReceivesPromotionalNotifications { get; }
        bool ReceivesLoyaltySystemNotifications { get; }
        string Comment { get; }
    }

    public interface IReserve : IReserveStub
    {
        Guid Id { get; }
        bool IsBanquet { get; }
        IReadOnlyList<ITable> Tables { get; }
        IClient Client { get; }
        int GuestsCount { get; }
        IOrder Order { get; }
        DateTime EstimatedStartTime { get; }
        TimeSpan Duration { get; }
        string Comment { get; }
        ReserveStatus Status { get; }
        DateTime? GuestsComingTime { get; }
        CancelReason? CancelReason { get; }
    }

    public class Client : IClient, INewClientStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Phone { get; set; }
        public IReadOnlyList<PhoneDto> Phones { get; set; } = new List<PhoneDto>();
        public DateTime? BirthDate { get; set; }
        public Gender Gender { get; set; }
        public bool ReceivesPromotionalNotifications { get; set; }
        public bool ReceivesLoyaltySystemNotifications { get; set; }
        public string Comment { get; set; }
        public DateTime? DateCreated { get; set; }
    }

    public class ExtendedClient : Client
    {
        public string[] AdditionalPhones { get; set; }
    }

    public class Reserve : IReserve, INewReserveStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? ExternalId { get; set; }
        public bool IsBanquet { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();
        public IClient Client { get; set; }
        public int GuestsCount { get; set; }
        public IOrder Order { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromHours(2);
        public string Comment { get; set; }
        public ReserveStatus Status { get; set; }
        public DateTime? GuestsComingTime { get; set; }
        public CancelReason? CancelReason { get; set; }
    }
}
