using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace Example;

/// <summary>
/// Exception policy that writes the exception to the console.
/// </summary>
public sealed class ConsoleExceptionPolicy : IExceptionPolicy
{
    public void Handle(Exception exception) => Console.WriteLine($"exception: {exception}");
}
