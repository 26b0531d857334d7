/*
 * Internal contract for holders of a tactical order, telling user orders from admiral orders.
 */
namespace Backend.Tactical {
    internal interface IOrderContainer {
        TacticalOrder GetOrder ();
        bool IsUserOrder ();
        bool IsAdmiralOrder ();
    }
}
