namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class InAppPurchase
{
    [System.Text.Json.Serialization.JsonPropertyName("orderId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid OrderId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("userId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string UserId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("providerProductId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string ProviderProductId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("providerOrderId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string ProviderOrderId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("providerPurchaseToken")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string ProviderPurchaseToken { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("priceCurrency")]
    public string PriceCurrency { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("priceAmount")]
    public decimal? PriceAmount { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("globalServersFarmAccessKeyCount")]
    public int GlobalServersFarmAccessKeyCount { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("hiddenServerFarmAccessKeyCount")]
    public int HiddenServerFarmAccessKeyCount { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("hiddenServerFarmId")]
    public System.Guid? HiddenServerFarmId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("orderState")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public OrderState OrderState { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("createdTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime CreatedTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("modifiedTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime ModifiedTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("expirationTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime ExpirationTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("isProcessed")]
    public bool IsProcessed { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("isArchived")]
    public bool IsArchived { get; set; }
}
