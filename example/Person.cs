namespace Example;

/// <summary>
/// The record that every example cache holds.
/// </summary>
public sealed record Person(int Id, string Name);
