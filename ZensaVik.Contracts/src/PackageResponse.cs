/*
 * Reply holding an encrypted package string, with InApp false unless set.
 */
namespace ZensaVik.Contracts;

public sealed record PackageResponse(string EncPackage, bool InApp = false);
