namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class TeamUserOfUserAndUserRoleAndRole
{
    [System.Text.Json.Serialization.JsonPropertyName("user")]
    [System.ComponentModel.DataAnnotations.Required]
    public User User { get; set; } = new User();
    
    [System.Text.Json.Serialization.JsonPropertyName("roles")]
    [System.ComponentModel.DataAnnotations.Required]
    public System.Collections.Generic.ICollection<Role> Roles { get; set; } = new System.Collections.ObjectModel.Collection<Role>();
}
