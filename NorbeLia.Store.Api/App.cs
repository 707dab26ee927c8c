namespace NorbeLia.Store.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.2.0.0 (NJsonSchema v11.1.0.0 (Newtonsoft.Json v13.0.0.0))")]
public class App
{
    [System.Text.Json.Serialization.JsonPropertyName("appId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid AppId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("appName")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string AppName { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("packageName")]
    public string? PackageName { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("googlePlayBillingConfig")]
    public string? GooglePlayBillingConfig { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("payPlansBillingConfig")]
    public string? PayPlansBillingConfig { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("accessManagerApiKey")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string AccessManagerApiKey { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("accessManagerProjectId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid AccessManagerProjectId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("globalServersFarmId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid GlobalServersFarmId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("hiddenServerFarmId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public System.Guid HiddenServerFarmId { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("accessTokenProfileId")]
    [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
    public string AccessTokenProfileId { get; set; }
}
