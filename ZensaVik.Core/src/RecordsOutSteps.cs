using System;
using System.Collections.Generic;

namespace ZensaVik.Core;

/// <summary>
///     The steps of sending records out, in the order they are shown.
/// </summary>
public static class RecordsOutSteps
{
    public const string Request = "request";
    public const string Patient = "patient";

    /// <summary>Takes the place of the export step in the order.</summary>
    public const string Approval = "approval";
    public const string Export = "export";
    public const string Check = "check";
    public const string Send = "send";
    public const string Finish = "finish";

    private static readonly string[] Order = [Request, Patient, Export, Check, Send, Finish];

    public static IReadOnlyList<string> All => Order;

    public static int Index(string step)
        => Math.Max(0, Array.IndexOf(Order, step == Approval ? Export : step));
}
