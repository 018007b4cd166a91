// Stand-in for the outside ServiceLib library: the application-wide event channels.
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ServiceLib.Events;

public class EventChannel<T>
{
    private readonly Subject<T> _subject = new();

    public IObservable<T> AsObservable() => _subject.AsObservable();

    public void Publish(T value) => _subject.OnNext(value);
}

public static class AppEvents
{
    /// <summary>Published with true when the user asks the program to close.</summary>
    public static readonly EventChannel<bool> ShutdownRequested = new();
}
