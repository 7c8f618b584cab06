/*
 * Lists device conditions as one flat set. Each alias after InProgress copies a member's value, so
 * it shifts along with that member.
 */
namespace BrineTo.DataModel
{
    /// <summary>
    /// Values are implicit and sequential; inserting a member shifts every later number.
    /// </summary>
    public enum DeviceState
    {
        DoorIsOpen = 0,
        DoorIsClosed,

        /// <summary>
        /// There is no off member, so ThermalOnOff maps to this single value, 2.
        /// </summary>
        ThermalControlIsOn,

        CartrideIsUnclamped,
        CartridgeIsClamped,
        CartridgeIsNotPresent,
        CartridgeIsPresent,
        PumpIsIdle,
        PumpIsBusy,

        AtHome,
        AtReady,
        InProgress,
        /// <summary>
        /// Counting from DoorIsOpen 0 gives, for example, CartridgeRemoved 5, ClampReleased 3 and
        /// StageAtInProgress 11.
        /// </summary>
        DoorOpened = DoorIsOpen,
        DoorClosed = DoorIsClosed,
        CartridgeInserted = CartridgeIsPresent,
        CartridgeRemoved = CartridgeIsNotPresent,
        ClampApplied = CartridgeIsClamped,
        ClampReleased = CartrideIsUnclamped,
        ThermalOnOff = ThermalControlIsOn,
        PumpIdle = PumpIsIdle,
        PumpBusy = PumpIsBusy,
        StageAtHome = AtHome,
        StageAtReady = AtReady,
        StageAtInProgress = InProgress,
    }
}
