// Stand-in for the game itself: the vanilla objects of the water: the Karve, a ship with its hull (the float collider and
// deck), its crew's seats (in-ship chairs) and its helm.
using UnityEngine;

public static partial class VanillaPrefabs
{
    /// <summary>"Karve": a 10 m hull on the vehicle layer, its deck 1 m above the waterline, four seats and the helm astern.</summary>
    private static void BuildShips()
    {
        GameObject go = NewPiece("Karve", "$ship_karve", Piece.PieceCategory.Misc, 1000f);
        go.AddComponent<Rigidbody>().useGravity = false;
        BoxCollider hull = go.GetComponent<BoxCollider>();
        hull.center = new Vector3(0f, 0.25f, 0f);
        hull.size = new Vector3(3f, 1.5f, 10f);
        Ship ship = go.AddComponent<Ship>();
        ship.m_floatCollider = hull;
        foreach (Vector3 at in new[] { new Vector3(-0.9f, 1f, -1.5f), new Vector3(0.9f, 1f, -1.5f), new Vector3(-0.9f, 1f, 1.5f), new Vector3(0.9f, 1f, 1.5f) })
        {
            Chair seat = Child(go, "seat", at).gameObject.AddComponent<Chair>();
            seat.m_inShip = true;
            seat.m_attachPoint = Child(seat.gameObject, "attach", new Vector3(0f, 0.4f, 0f));
        }
        ShipControlls helm = Child(go, "rudder", new Vector3(0f, 1f, -4.2f)).gameObject.AddComponent<ShipControlls>();
        helm.m_ship = ship;
        helm.m_attachPoint = Child(helm.gameObject, "attach", Vector3.zero);
        SetLayer(go, "vehicle");
    }
}
