namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class SubscriptionData
{
    [System.Text.Json.Serialization.JsonPropertyName("accessTokens")]
    public System.Collections.Generic.ICollection<AccessToken>? AccessTokens { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("subscription")]
    [System.ComponentModel.DataAnnotations.Required]
    public Subscription Subscription { get; set; } = new();
    
    [System.Text.Json.Serialization.JsonPropertyName("lastOrder")]
    [System.ComponentModel.DataAnnotations.Required]
    public SubscriptionOrder LastOrder { get; set; } = new();
}
