namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class UserRole2
{
    [System.Text.Json.Serialization.JsonPropertyName("resourceId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string ResourceId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("userId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string UserId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("role")]
    [System.ComponentModel.DataAnnotations.Required]
    public Role Role { get; set; } = new Role();
}
