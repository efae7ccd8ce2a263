namespace Evtatec.Core.Validation;

/// <summary>One problem with one field: the field's name and a <see cref="ValidationCodes"/> code.</summary>
public sealed record ValidationError(string Field, string Code);
