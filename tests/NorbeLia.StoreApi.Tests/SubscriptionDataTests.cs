/*
 * A store API payload (a subscription with its access tokens and last order) reads into
 * SubscriptionData and writes back under the same JSON names, enums as strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorbeLia.Store.Api;
using Xunit;

namespace NorbeLia.StoreApi.Tests;

public class SubscriptionDataTests
{
    private const string Payload = """
        {
          "accessTokens": [{
            "accessTokenId": "11111111-1111-1111-1111-111111111111",
            "subscriptionId": "22222222-2222-2222-2222-222222222222",
            "inAppPurchaseOrderId": null,
            "serverFarmType": "Hidden",
            "accessTokenName": "phone",
            "supportCode": 42,
            "maxDevice": 3,
            "maxTraffic": 1000000,
            "expirationTime": "2027-01-01T00:00:00Z",
            "accessKey": "key-1"
          }],
          "subscription": {
            "subscriptionId": "22222222-2222-2222-2222-222222222222",
            "globalServersFarmAccessKeyCount": 1,
            "hiddenServerFarmAccessKeyCount": 2,
            "hiddenServerFarmId": null,
            "serverFarmType": "Global",
            "isArchived": false,
            "createdTime": "2026-01-01T00:00:00Z",
            "modifiedTime": "2026-02-01T00:00:00Z",
            "expirationTime": "2027-01-01T00:00:00Z"
          },
          "lastOrder": {
            "orderId": "33333333-3333-3333-3333-333333333333",
            "userId": "user-1",
            "subscriptionId": "22222222-2222-2222-2222-222222222222",
            "providerSubscriptionId": "ps-1",
            "providerOrderId": "po-1",
            "providerPlanId": "plan-1",
            "providerPurchaseToken": "pt-1",
            "priceCurrency": "USD",
            "priceAmount": 9.99,
            "globalServersFarmAccessKeyCount": 1,
            "hiddenServerFarmAccessKeyCount": 2,
            "orderState": "Completed",
            "createdTime": "2026-01-01T00:00:00Z",
            "expirationTime": "2027-01-01T00:00:00Z",
            "modifiedTime": "2026-02-01T00:00:00Z",
            "isLast": true,
            "isAutoRenew": true,
            "isProcessed": true
          }
        }
        """;

    [Fact]
    public void Payload_reads_into_SubscriptionData_and_writes_back_with_the_same_names()
    {
        // No serializer options are passed, so the camelCase names and the string enums must come
        // from the SubscriptionData types themselves.
        var data = JsonSerializer.Deserialize<SubscriptionData>(Payload)!;

        // Assert.Single fails on zero or several tokens and returns the one token.
        var token = Assert.Single(data.AccessTokens!);
        Assert.Equal(ServerFarmType.Hidden, token.ServerFarmType);
        Assert.Equal("key-1", token.AccessKey);
        Assert.Equal(ServerFarmType.Global, data.Subscription.ServerFarmType);
        Assert.Equal(OrderState.Completed, data.LastOrder.OrderState);
        // A decimal compare, so 9.99 must read exactly.
        Assert.Equal(9.99m, data.LastOrder.PriceAmount);

        // Written back, it is the payload again: the API's names, the enums as the same strings.
        var written = JsonNode.Parse(JsonSerializer.Serialize(data));
        // Serializing with default options keeps null members, so the written tree must also hold
        // the payload's null fields. On failure, the message shows the written JSON.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Payload), written), written!.ToJsonString());
    }
}
