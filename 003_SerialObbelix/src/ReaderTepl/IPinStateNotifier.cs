namespace ReaderTepl
{
    using SerialTepl;

    /// <summary>
    /// Уведомление об изменении состояния пина.
    /// </summary>
    public delegate void PinStateChangedDelegate(IPinStateNotifier sender, Pin pin, PinState state);

    /// <summary>
    /// Источник состояний пинов адаптера.
    /// </summary>
    public interface IPinStateNotifier
    {
        PinStateChangedDelegate PinStateChanged { get; set; }
        PinState QueryPinState(Pin pin);
        Pin[] SuppotredPins { get; }
    }
}
