// Stand-in for the Square Connect v2 SDK (NuGet "Square.Connect", not served here): the model classes that
// src/Square/Connect/Api and src/WebSite/Gateway/Square/SquareWrapper.cs use, with only the members called.
using System.Collections.Generic;

namespace Square.Connect.Model
{
    /// <summary>
    /// The SDK's model properties have public setters; here they are get-only, so values can only
    /// be set through the constructors.
    /// </summary>
    public class Money
    {
        public enum CurrencyEnum
        {
            CAD,
            USD
        }

        public long? Amount { get; }
        public CurrencyEnum? Currency { get; }

        public Money(long? amount = null, CurrencyEnum? currency = null)
        {
            Amount = amount;
            Currency = currency;
        }
    }

    /// <summary>
    /// Error has no members here, while the SDK's Error carries category, code, detail and field.
    /// </summary>
    public class Error
    {
    }

    public class Location
    {
        public string Id { get; }

        public Location(string id = null)
        {
            Id = id;
        }
    }

    public class ListLocationsResponse
    {
        public List<Error> Errors { get; }
        public List<Location> Locations { get; }

        public ListLocationsResponse(List<Error> errors = null, List<Location> locations = null)
        {
            Errors = errors;
            Locations = locations;
        }
    }

    public class CreateOrderRequestTax
    {
        public enum TypeEnum
        {
            UNKNOWN,
            ADDITIVE,
            INCLUSIVE
        }

        public string CatalogObjectId { get; }
        public string Name { get; }
        public TypeEnum? Type { get; }
        public string Percentage { get; }

        public CreateOrderRequestTax(string catalogObjectId = null, string name = null, TypeEnum? type = null, string percentage = null)
        {
            CatalogObjectId = catalogObjectId;
            Name = name;
            Type = type;
            Percentage = percentage;
        }
    }

    public class CreateOrderRequestLineItem
    {
        public string Name { get; }
        public string Quantity { get; }
        public Money BasePriceMoney { get; }
        public List<CreateOrderRequestTax> Taxes { get; }

        public CreateOrderRequestLineItem(string name = null, string quantity = null, Money basePriceMoney = null, List<CreateOrderRequestTax> taxes = null)
        {
            Name = name;
            Quantity = quantity;
            BasePriceMoney = basePriceMoney;
            Taxes = taxes;
        }
    }

    public class CreateOrderRequest
    {
        public string IdempotencyKey { get; }
        public string ReferenceId { get; }
        public List<CreateOrderRequestLineItem> LineItems { get; }

        public CreateOrderRequest(string idempotencyKey = null, string referenceId = null, List<CreateOrderRequestLineItem> lineItems = null)
        {
            IdempotencyKey = idempotencyKey;
            ReferenceId = referenceId;
            LineItems = lineItems;
        }
    }

    public class CreateCheckoutRequest
    {
        public string IdempotencyKey { get; }
        public CreateOrderRequest Order { get; }
        public bool? AskForShippingAddress { get; }
        public string MerchantSupportEmail { get; }
        public string PrePopulateBuyerEmail { get; }
        public string RedirectUrl { get; set; }

        /// <summary>
        /// The SDK's constructor throws when the idempotency key or the order is null; this one
        /// accepts null for both.
        /// </summary>
        public CreateCheckoutRequest(string idempotencyKey, CreateOrderRequest order, bool? askForShippingAddress = null,
            string merchantSupportEmail = null, string prePopulateBuyerEmail = null)
        {
            IdempotencyKey = idempotencyKey;
            Order = order;
            AskForShippingAddress = askForShippingAddress;
            MerchantSupportEmail = merchantSupportEmail;
            PrePopulateBuyerEmail = prePopulateBuyerEmail;
        }
    }

    public class Checkout
    {
        public string Id { get; }
        public string CheckoutPageUrl { get; }

        public Checkout(string id = null, string checkoutPageUrl = null)
        {
            Id = id;
            CheckoutPageUrl = checkoutPageUrl;
        }
    }

    public class CreateCheckoutResponse
    {
        public Checkout Checkout { get; }
        public List<Error> Errors { get; }

        public CreateCheckoutResponse(Checkout checkout = null, List<Error> errors = null)
        {
            Checkout = checkout;
            Errors = errors;
        }
    }

    public class Tender
    {
        public Money AmountMoney { get; }

        public Tender(Money amountMoney = null)
        {
            AmountMoney = amountMoney;
        }
    }

    public class Transaction
    {
        public string Id { get; }
        public string ReferenceId { get; }
        public List<Tender> Tenders { get; }

        public Transaction(string id = null, string referenceId = null, List<Tender> tenders = null)
        {
            Id = id;
            ReferenceId = referenceId;
            Tenders = tenders;
        }
    }

    public class RetrieveTransactionResponse
    {
        public List<Error> Errors { get; }
        public Transaction Transaction { get; }

        public RetrieveTransactionResponse(List<Error> errors = null, Transaction transaction = null)
        {
            Errors = errors;
            Transaction = transaction;
        }
    }

    public class CatalogCategory
    {
        public string Name { get; set; }
    }

    public class CatalogImage
    {
        public string Url { get; set; }
    }

    public class CatalogItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CategoryId { get; set; }
        public List<CatalogObject> Variations { get; set; }
    }

    public class CatalogItemVariation
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Upc { get; set; }
        public Money PriceMoney { get; set; }
    }

    public class CatalogObject
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public bool? IsDeleted { get; set; }
        public string ImageId { get; set; }
        public CatalogItem ItemData { get; set; }
        public CatalogCategory CategoryData { get; set; }
        public CatalogItemVariation ItemVariationData { get; set; }
        public CatalogImage ImageData { get; set; }
    }

    public class ListCatalogResponse
    {
        public List<Error> Errors { get; }
        public string Cursor { get; }
        public List<CatalogObject> Objects { get; }

        public ListCatalogResponse(List<Error> errors = null, string cursor = null, List<CatalogObject> objects = null)
        {
            Errors = errors;
            Cursor = cursor;
            Objects = objects;
        }
    }

    public class BatchRetrieveCatalogObjectsRequest
    {
        public List<string> ObjectIds { get; }

        public BatchRetrieveCatalogObjectsRequest(List<string> objectIds)
        {
            ObjectIds = objectIds;
        }
    }

    public class BatchRetrieveCatalogObjectsResponse
    {
        public List<Error> Errors { get; }
        public List<CatalogObject> Objects { get; }

        public BatchRetrieveCatalogObjectsResponse(List<Error> errors = null, List<CatalogObject> objects = null)
        {
            Errors = errors;
            Objects = objects;
        }
    }

    public class InventoryCount
    {
        public string CatalogObjectId { get; set; }
        public string Quantity { get; set; }
    }

    public class BatchRetrieveInventoryCountsRequest
    {
        public List<string> CatalogObjectIds { get; }
        public string Cursor { get; }

        public BatchRetrieveInventoryCountsRequest(List<string> catalogObjectIds = null, string cursor = null)
        {
            CatalogObjectIds = catalogObjectIds;
            Cursor = cursor;
        }
    }

    public class BatchRetrieveInventoryCountsResponse
    {
        public List<Error> Errors { get; }
        public List<InventoryCount> Counts { get; }
        public string Cursor { get; }

        public BatchRetrieveInventoryCountsResponse(List<Error> errors = null, List<InventoryCount> counts = null, string cursor = null)
        {
            Errors = errors;
            Counts = counts;
            Cursor = cursor;
        }
    }

    // Named by the src interfaces (ICatalogApi) for calls that src never makes.
    public class BatchDeleteCatalogObjectsRequest { }
    public class BatchDeleteCatalogObjectsResponse { }
    public class BatchUpsertCatalogObjectsRequest { }
    public class BatchUpsertCatalogObjectsResponse { }
    public class CatalogInfoResponse { }
    public class DeleteCatalogObjectResponse { }
    public class RetrieveCatalogObjectResponse { }
    public class SearchCatalogObjectsRequest { }
    public class SearchCatalogObjectsResponse { }
    public class UpdateItemModifierListsRequest { }
    public class UpdateItemModifierListsResponse { }
    public class UpdateItemTaxesRequest { }
    public class UpdateItemTaxesResponse { }
    public class UpsertCatalogObjectRequest { }
    public class UpsertCatalogObjectResponse { }
}
