namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class ListResultOfUserRole
{
    [System.Text.Json.Serialization.JsonPropertyName("totalCount")]
    public long? TotalCount { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("items")]
    [System.ComponentModel.DataAnnotations.Required]
    public System.Collections.Generic.ICollection<UserRole2> Items { get; set; } = new System.Collections.ObjectModel.Collection<UserRole2>();
}
