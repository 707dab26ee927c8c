/*
 * A team member as the store API lists it. No caller reads its fields, so none are kept.
 */
namespace NorbeLia.Store.Api;

public class User;
