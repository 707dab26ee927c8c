namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class Subscription
{
    [System.Text.Json.Serialization.JsonPropertyName("subscriptionId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid SubscriptionId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("globalServersFarmAccessKeyCount")]
    public int GlobalServersFarmAccessKeyCount { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("hiddenServerFarmAccessKeyCount")]
    public int HiddenServerFarmAccessKeyCount { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("hiddenServerFarmId")]
    public System.Guid? HiddenServerFarmId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("serverFarmType")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ServerFarmType ServerFarmType { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("isArchived")]
    public bool IsArchived { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("createdTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime CreatedTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("modifiedTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime ModifiedTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("expirationTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime ExpirationTime { get; set; }
}
