/*
 * Gives the senders nested object paths, such as Payments.PaymentTypes or
 * Organization.Nomenclature.Products, over the plug-in's static state and the host's operations.
 * Each API object is created once per FrontApi and stores nothing itself, so every read goes back
 * to the host or the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>The host's data as the YandexSocket.Senders.cs senders read it (PelraBex.api).</summary>
    public class FrontApi
    {
        public PaymentsApi Payments { get; } = new PaymentsApi();
        public Orders Orders { get; } = new Orders();
        public OrganizationApi Organization { get; } = new OrganizationApi();
    }

    public class PaymentsApi
    {
        public PaymentTypesApi PaymentTypes { get; } = new PaymentTypesApi();
    }

    public class PaymentTypesApi
    {
        /// <summary>
        /// Matches by id against PelraBex.PaymentType; a null type, or an unset
        /// PelraBex.PaymentType, gives false.
        /// </summary>
        public bool CanBeUsedForAYandexOrder(IPaymentType type) => type != null && type.Id == PelraBex.PaymentType?.Id;
    }

    public class OrganizationApi
    {
        public NomenclatureApi Nomenclature { get; } = new NomenclatureApi();
    }

    public class NomenclatureApi
    {
        /// <summary>The host's menu; the host keeps no tags on its products.</summary>
        public IEnumerable<NomenclatureProduct> Products => PluginContext.Operations.GetHierarchicalMenu().Products
            .Select(p => new NomenclatureProduct { Id = p.Id, TagGroups = new ProductTagGroup[0], Tags = new ProductTag[0] });
    }

    public class NomenclatureProduct
    {
        /// <summary>
        /// The host product's id, copied from the host menu.
        /// </summary>
        public Guid Id { get; set; }
        public ProductTagGroup[] TagGroups { get; set; }
        public ProductTag[] Tags { get; set; }
    }

    public class ProductTagGroup
    {
        public Guid Id { get; set; }
        public int SortIndex { get; set; }
    }

    public class ProductTag
    {
        public Guid TagGroupId { get; set; }
        public Guid TagId { get; set; }
    }

    /// <summary>An on/off switch of the senders, read from the settings.</summary>
    public class FeatureSwitch
    {
        readonly Func<bool> isOn;

        public FeatureSwitch(Func<bool> isOn)
        {
            this.isOn = isOn;
        }

        /// <summary>
        /// The delegate runs on every read, so a changed setting takes effect without building a
        /// new switch.
        /// </summary>
        public bool IsOn => isOn();
    }
}
