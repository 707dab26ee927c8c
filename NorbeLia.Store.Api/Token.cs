namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class Token
{
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string Value { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("expirationTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime ExpirationTime { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("scheme")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string Scheme { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("issuedTime")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.DateTime IssuedTime { get; set; }
}
