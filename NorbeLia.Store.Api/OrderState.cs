/*
 * Where a store order stands. The API sends it as a string.
 */
namespace NorbeLia.Store.Api;

public enum OrderState
{
    Pending,
    Completed,
    Canceled
}
