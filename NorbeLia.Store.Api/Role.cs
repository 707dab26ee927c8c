/*
 * A role granted to a user. No caller reads its fields, so none are kept.
 */
namespace NorbeLia.Store.Api;

public class Role;
