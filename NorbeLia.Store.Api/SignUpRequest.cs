namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class SignUpRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("idToken")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string IdToken { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("refreshTokenType")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public RefreshTokenType RefreshTokenType { get; set; }
}
