namespace ZensaVik.Contracts;

/// <summary>
/// Who a request goes to. Id selects it; Name, ProviderNumber and Location are
/// copied onto the request.
/// </summary>
/// <remarks>
/// <c>Role</c> is a title from <see cref="ZensaVik.Contracts.DoctorNames.Roles"/>,
/// or <see langword="null"/> where it is unknown. <c>Name</c> holds the plain
/// name and the title is added where it is shown (<see cref="ZensaVik.Contracts.DoctorNames.Display"/>).
/// </remarks>
public sealed record DoctorInfo(
    Guid Id,
    string Name,
    string ProviderNumber,
    string? Location = null,
    string? Role = null);

/// <summary>One person's identification details.</summary>
public sealed record DoctorChange(string Role, string Name, string ProviderNumber, string Location);
