/*
 * The plans an account can be on, as the server names them in an entitlement and in the signed
 * payload ("free", "pro", "business", "appsumo").
 */
namespace ZalriRa.Core;

public enum Plan { Free, Pro, Business, Appsumo }
