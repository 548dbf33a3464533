/*
 * Marks either a guard post or a route point as a placed piece, keeping its route number and order
 * in its networked ZDO. Awake adds each valid marker to GuardPosts.Loaded and OnDestroy removes
 * it. When the owner first sees the marker, it stamps the order once, and a new route point takes
 * its route from the most recent nearby route point. StandPoint searches for free ground beside
 * the marker and caches the result. Hover text and Interact read the stored route, and Interact
 * also cycles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Wegmarke für Wachrouten: ein Bauteil mit Routennummer (1 … 9) und festem Rang in der Route. Benutzen schaltet die Route weiter,
/// Alt+Benutzen zurück; in einem Schutzbereich nur für Berechtigte. Ein Wachposten zeigt an, welche Wache ihn hält.
/// </summary>
public sealed class GuardMarker : MonoBehaviour, Hoverable, Interactable
{
	/// <summary>
	/// Inspector flag, copied into IsPost in Awake.
	/// </summary>
	public bool m_isPost;

	private ZNetView m_view;

	private Piece m_piece;

	private Vector3 m_stand;

	/// <summary>
	/// Starts far in the past so the first StandPoint read always runs a search.
	/// </summary>
	private float m_standAt = -100f;

	/// <summary>
	/// Filled lazily on the first search and shared by every marker.
	/// </summary>
	private static int s_solidMask;

	internal bool Valid => m_view != null && m_view.IsValid();

	/// <summary>Ein Wachposten? Sonst eine Routenmarkierung.</summary>
	internal bool IsPost { get; private set; }

	/// <summary>Wachroute (1 … 9), eine Patrouillen-Schleife.</summary>
	internal int Route => Valid ? Mathf.Clamp(m_view.GetZDO().GetInt(GuardPosts.RouteKey, 1), 1, 9) : 1;

	/// <summary>Fester Rang in der Route (Platzierungs-Zeitstempel): alle kennen die Route in derselben Reihenfolge</summary>
	internal long Order => Valid ? m_view.GetZDO().GetLong(GuardPosts.OrderKey, 0L) : 0L;

	/// <summary>Freier Stand neben der Markierung, abseits von Türen; 30 Sekunden zwischengespeichert.</summary>
	internal Vector3 StandPoint
	{
		get
		{
			// A cached spot, or the front point if no spot was found, is reused for 30 seconds
			// even if the marker has moved since.
			if (Time.time - m_standAt < 30f)
			{
				return m_stand;
			}
			m_standAt = Time.time;
			m_stand = FindStandPoint();
			return m_stand;
		}
	}

	private Vector3 FindStandPoint()
	{
		float depth = IsPost ? 1.2f : 0.9f;
		Vector3 pos = transform.position;
		Vector3 front = pos + transform.forward * depth;
		if (s_solidMask == 0)
		{
			s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
		}
		// Doors within 6 m are collected once so that Fits can reject spots near any of them.
		Door[] doors = Physics.OverlapSphere(pos, 6f, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Collide)
			.Select(c => c.GetComponentInParent<Door>()).Where(d => d != null).Distinct().ToArray();
		// Tries three rings at depth, depth+0.6 and depth+1.2, with eight directions 45° apart
		// starting at forward. The first fitting spot wins; if none fits, the unchecked front
		// point is returned.
		foreach (float negDepth in new[] { depth, depth + 0.6f, depth + 1.2f })
		{
			for (int i = 0; i < 8; i++)
			{
				Vector3 ndir = Quaternion.Euler(0f, i * 45f, 0f) * transform.forward;
				if (Fits(pos + ndir * negDepth, pos.y, doors, out Vector3 st))
				{
					return st;
				}
			}
		}
		return front;
	}

	/// <summary>Bodenpunkt nicht auf der Rampe (höhengleich mit dem Bauteil) und frei; keine Tür in 1,5 m Radius.</summary>
	private static bool Fits(Vector3 point, float baseY, Door[] doors, out Vector3 ground)
	{
		ground = point;
		// The ray starts 1.5 m above the base and reaches 3 m down. A hit more than 1.2 m above or
		// below the base, as on a ramp, is rejected.
		if (!Physics.Raycast(new Vector3(point.x, baseY + 1.5f, point.z), Vector3.down, out RaycastHit g, 3f, s_solidMask, QueryTriggerInteraction.Ignore)
			|| Mathf.Abs(g.point.y - baseY) > 1.2f)
		{
			return false;
		}
		ground = g.point;
		// A body-sized capsule, 0.35 m in radius and spanning 0.45–1.7 m above the ground, must
		// not touch solid geometry.
		if (Physics.CheckCapsule(ground + Vector3.up * 0.45f, ground + Vector3.up * 1.7f, 0.35f, s_solidMask, QueryTriggerInteraction.Ignore))
		{
			return false;
		}
		Vector3 stand = ground;
		return doors.All(door => Utils.DistanceXZ(door.transform.position, stand) >= 1.5f);
	}

	private void Awake()
	{
		m_view = GetComponent<ZNetView>();
		m_piece = GetComponent<Piece>();
		IsPost = m_isPost;
		if (!Valid)
		{
			return;
		}
		GuardPosts.Loaded.Add(this);
		ZDO zdo = m_view.GetZDO();
		// Only the owner stamps the order, and only while it is still 0. It uses network time
		// ticks, or UTC ticks when there is no ZNet.
		if (m_view.IsOwner() && zdo.GetLong(GuardPosts.OrderKey, 0L) == 0L)
		{
			zdo.Set(GuardPosts.OrderKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks);
			if (!IsPost)
			{
				// Within 60 m, the route point with the highest order, meaning the newest, lends
				// its route; with no such point the route is 1.
				GuardMarker front = GuardPosts.Near(transform.position, 60f)
					.Where(m => m != this && !m.IsPost)
					.OrderByDescending(m => m.Order).FirstOrDefault();
				zdo.Set(GuardPosts.RouteKey, front != null ? front.Route : 1, false);
			}
		}
	}

	private void OnDestroy() => GuardPosts.Loaded.Remove(this);

	public string GetHoverName() => m_piece != null ? m_piece.m_name : "";

	public float GetHoverOffset() => 0f;

	public string GetHoverText()
	{
		if (!Valid)
		{
			return "";
		}
		if (IsPost)
		{
			string post = VikingNpc.GuardAtPost(transform.position);
			string status = post != null ? "$vnpc_guard_post_held: " + post : "$vnpc_guard_post_free";
			return Localization.instance.Localize("<color=#ffd070>$vnpc_guard_post</color>\n" + status + "\n<size=80%>$vnpc_guard_post_hint</size>");
		}
		List<GuardMarker> route = GuardPosts.Route(transform.position, 120f, Route);
		// A marker missing from the list shows position 0, since IndexOf returns -1.
		int idx = route.IndexOf(this) + 1;
		int guards = VikingNpc.GuardsOnRoute(transform.position, Route);
		return Localization.instance.Localize(string.Format("<color=#ffd070>$vnpc_guard_route_no {0}</color> · $vnpc_guard_route_point {1}/{2} · $vnpc_guard_route_guards: {3}\n", Route, idx, route.Count, guards)
			+ "[<color=yellow><b>$KEY_Use</b></color>] $vnpc_guard_route_next\n"
			+ "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $vnpc_guard_route_prev\n"
			+ "<size=80%>$vnpc_guard_route_hint</size>");
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold || IsPost)
		{
			return false;
		}
		if (user is not Player player || !Valid)
		{
			return false;
		}
		// Schutzbereich zuerst, sonst könnten Nicht-Berechtigte hier den ZDO übernehmen und schalten (wie beim echten Vorhängeschloss).
		if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
		{
			return true;
		}
		m_view.ClaimOwnership();
		int route = Route + (alt ? -1 : 1);
		// Wraps within 1 … 9: Use on 9 gives 1, and Alt+Use on 1 gives 9.
		route = route < 1 ? 9 : route > 9 ? 1 : route;
		m_view.GetZDO().Set(GuardPosts.RouteKey, route, false);
		player.Message(MessageHud.MessageType.Center, string.Format("$vnpc_guard_route_no {0}", route), 0, null);
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
