namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class ApiKey
{
    [System.Text.Json.Serialization.JsonPropertyName("refreshToken")]
    public Token RefreshToken { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("userId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string UserId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("accessToken")]
    [System.ComponentModel.DataAnnotations.Required]
    public Token AccessToken { get; set; } = new();
}
