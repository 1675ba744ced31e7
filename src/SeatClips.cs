using HarmonyLib;
using UnityEngine;
namespace MissingAnimations
{
  // Which seats get our sitting poses, and which pose each one gets.
  internal static class SeatClips
  {
    // A seat whose label holds one of these is no seat of ours, whatever its animation.
    static readonly string[] ExcludedSeats = { "sled" };

    /// <summary>
    /// The chair whose attach point is exactly this transform, inactive parents included.
    /// </summary>
    internal static Chair ChairFor(Transform attach)
    {
      if (!attach) return null;
      foreach (Chair c in attach.GetComponentsInParent<Chair>(true))
        if (c && c.m_attachPoint == attach) return c;
      return null;
    }

    internal static string Kind(Chair c)
    {
      if (!c || !c.m_attachPoint) return null;
      Piece piece = c.GetComponentInParent<Piece>();
      // The label is the piece's object name, or the root's when there is no piece.
      string label = (piece ? piece.gameObject : c.transform.root.gameObject).name.ToLowerInvariant();
      foreach (string bad in ExcludedSeats) // checked before anything else
        if (label.Contains(bad)) return null;
      // A bathtub counts only with the chair animation, so other bathtub animations are never
      // ours.
      if (label.Contains("bathtub")) return c.m_attachAnimation == "attach_chair" ? "Bath" : null;
      if (c.m_attachAnimation == "attach_divan") return "Divan";
      switch (c.m_attachAnimation)
      {
        case "attach_chair": return "Chair";
        case "attach_sitship": return "Ship";
        case "attach_throne": return "Throne";
      }
      return null;
    }

    // Whether this seat is of a kind we know.
    internal static bool Ours(Chair c) => Kind(c) != null;

    // Whether our pose is on for this seat: the setting of its kind.
    internal static bool On(Chair c)
    {
      switch (Kind(c))
      {
        case "Chair": return MotionSettings.Mine(MotionSettings.Chairs);
        case "Throne": return MotionSettings.Mine(MotionSettings.Thrones);
        case "Ship": return MotionSettings.Mine(MotionSettings.ShipBenches);
        case "Bath": return MotionSettings.Mine(MotionSettings.Bathtub);
        case "Divan": return MotionSettings.Mine(MotionSettings.Divan);
      }
      return false;
    }

    // The piece's own transform; the attach point can be a child one deeper.
    internal static Transform Own(Chair c)
    {
      if (!c) return null;
      if (Kind(c) == "Ship") return c.transform; // the ship's piece is the hull, not the bench
      Piece piece = c.GetComponentInParent<Piece>();
      return piece ? piece.transform : c.transform;
    }

    internal static string ClipPrefix(Chair c)
    {
      string kind = Kind(c);
      // Everything but thrones, unknown seats included, passes straight through.
      if (kind != "Throne") return kind;
      // Judge by how high the throne's own colliders reach beside the seat; a high back
      // gets its own pose.
      Transform point = c.m_attachPoint, own = Own(c);
      float backTop = 0;
      // Two rays, ±.44 to the side and .2 forward, drop 1.4 from 1.4 up, so they end at seat
      // level. Only the throne's own colliders count.
      foreach (float x in new[] { -.44f, .44f })
        foreach (RaycastHit h in Physics.RaycastAll(point.position + point.rotation * new Vector3(x, 1.4f, .2f), Vector3.down, 1.4f, -1, QueryTriggerInteraction.Ignore))
          if (h.collider && own && h.collider.transform.IsChildOf(own))
            backTop = Mathf.Max(backTop, (Quaternion.Inverse(point.rotation) * (h.point - point.position)).y);
      // Heights are in the seat's own space. With no hit, backTop stays 0 and the plain pose is used.
      return backTop > .88f ? "ThroneHigh" : "Throne";
    }
  }
}
