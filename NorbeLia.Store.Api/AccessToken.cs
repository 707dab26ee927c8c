namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class AccessToken
{
    [System.Text.Json.Serialization.JsonPropertyName("accessTokenId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid AccessTokenId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("subscriptionId")]
    public System.Guid? SubscriptionId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("inAppPurchaseOrderId")]
    public System.Guid? InAppPurchaseOrderId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("serverFarmType")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ServerFarmType ServerFarmType { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("accessTokenName")]
    public string? AccessTokenName { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("supportCode")]
    public int SupportCode { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("maxDevice")]
    public int MaxDevice { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("maxTraffic")]
    public long MaxTraffic { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("expirationTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime ExpirationTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("accessKey")]
    public string? AccessKey { get; set; }
}
