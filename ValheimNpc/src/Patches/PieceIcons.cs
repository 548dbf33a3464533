using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Иконки своих построек для меню постройки: снимок модели постройки,
/// при заданном значке — с иконкой предмета игры в правом нижнем углу.
/// </summary>
internal static class PieceIcons {
	// Готовые иконки по именам: снимок делается один раз.
	private static readonly Dictionary<string, Sprite> s_done = new();

	// Постройки мода и значок для их иконки (null — без значка).
	private static readonly (string piece, string badge)[] Pieces = {
		("vnpc_quest_board", null),
		("vnpc_architect", "Hammer"),
		("vnpc_room_marker", "bed"),
		("vnpc_chest_tag", "piece_chest_wood"),
		("vnpc_chest_sign", "HelmetBronze")
	};

	/// <summary>
	/// Подменяет иконки своих построек снимками их моделей.
	/// </summary>
	internal static void Apply() {
		if (ZNetScene.instance == null && PrefabManager.Instance == null) { return; }
		foreach (var (piece, badge) in Pieces) {
			var prefab = PrefabManager.Instance.GetPrefab(piece);
			var component = prefab != null ? prefab.GetComponent<Piece>() : null;
			if (component == null) { continue; }
			// Each piece name is rendered once. A null result is cached too, so a failed render is
			// not retried.
			if (!s_done.TryGetValue(piece, out var sprite)) {
				sprite = Make(prefab, badge);
				s_done[piece] = sprite;
			}
			// A null sprite leaves the piece's existing icon unchanged.
			if (sprite != null) { component.m_icon = sprite; }
		}
	}

	/// <summary>
	/// Иконка из модели: снимок чистой копии постройки в изометрии, без
	/// плавающего текста. Если задан значок, он кладётся в правый нижний угол
	/// на тёмную подложку по своему контуру.
	/// <para>
	/// Если модель не удалось прорисовать, иконка не назначается, и остаётся прежняя.
	/// Если не вышло наложить значок — остаётся снимок без значка.
	/// </para>
	/// </summary>
	private static Sprite Make(GameObject prefab, string badge) {
		GameObject onIcon = null;
		Sprite sprite;
		try {
			// The render uses a stripped copy so the prefab itself is never changed. If no copy
			// was made, the prefab is rendered.
			onIcon = CleanCopy(prefab);
			// UseCache отключён — снимок всегда делается заново.
			sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(onIcon ?? prefab) { Width = 128, Height = 128, Rotation = RenderManager.IsometricRotation, ParticleSimulationTime = -1f, UseCache = false });
		} catch (System.Exception error) {
			Plugin.Log.LogWarning($"Иконка {prefab.name}: снимок модели не вышел — {error.Message}");
			return null;
		} finally {
			// The copy is destroyed whether the render succeeded or threw.
			if (onIcon != null) { Object.Destroy(onIcon); }
		}

		// A texture less than 2 px wide counts as a failed render.
		if (sprite == null || sprite.texture == null || sprite.rect.width < 2) { return null; }
		var small = string.IsNullOrEmpty(badge) ? null : VikingUi.Icon(badge);
		if (small == null) { return sprite; }
		try {
			// Render output may be unreadable, so both images are copied to readable textures of
			// fixed size: 128×128 for the target and 64×64 for the badge.
			var target = Readable(sprite, 128, 128);
			var targetPixels = target.GetPixels();
			var badgePixels = Readable(small, 64, 64).GetPixels();
			for (int y = 0; y < 64; y++) {
				for (int x = 0; x < 64; x++) {
					var mark = badgePixels[y * 64 + x];
					// Подложка под значком — по его контуру с запасом в два пикселя.
					float ring = 0f;
					// Scans a 5×5 neighbourhood around the pixel and stops early once the ring
					// reaches full opacity.
					for (int dy = -2; dy <= 2 && ring < 1f; dy++) {
						for (int dx = -2; dx <= 2; dx++) {
							int sx = x + dx, sy = y + dy;
							if (sx < 0 || sy < 0 || sx >= 64 || sy >= 64) { continue; }
							ring = Mathf.Max(ring, badgePixels[sy * 64 + sx].a);
						}
					}
					// Badge row y maps to target row y, columns 64–127. Texture rows start at the
					// bottom, so this is the bottom-right quarter.
					int at = y * 128 + 64 + x;
					var under = targetPixels[at];
					// The backing darkens by up to 85%. With ring 1, only 15% of the underlying
					// colour stays.
					var backed = Color.Lerp(under, new Color(0f, 0f, 0f, 1f), ring * 0.85f);
					// Alpha takes the maximum, so the backing never makes the snapshot more
					// transparent.
					backed.a = Mathf.Max(under.a, ring * 0.85f);
					// Значок накладывается по своей альфе.
					var combined = Color.Lerp(backed, mark, mark.a);
					combined.a = Mathf.Max(backed.a, mark.a);
					targetPixels[at] = combined;
				}
			}
			target.SetPixels(targetPixels);
			target.Apply();
			return Sprite.Create(target, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
		} catch (System.Exception error) {
			Plugin.Log.LogWarning($"Иконка {prefab.name}: значок не наложился — {error.Message}");
			return sprite;
		}
	}

	/// <summary>
	/// Чистая копия постройки для снимка иконки. Копия создаётся под выключенным
	/// держателем, чтобы её компоненты не запустились; холсты (плавающий текст)
	/// удаляются, части мода снимаются. Затем копия выносится далеко под мир,
	/// держатель удаляется, а копия включается.
	/// </summary>
	private static GameObject CleanCopy(GameObject prefab) {
		var holder = new GameObject("vnpc_icon_holder");
		holder.SetActive(false);
		// Under an inactive parent, the copy's components do not start until copy.SetActive(true)
		// runs.
		var copy = Object.Instantiate(prefab, holder.transform);
		foreach (var canvas in copy.GetComponentsInChildren<Canvas>(true)) {
			// DestroyImmediate makes sure the canvases are gone before the render in the same
			// frame.
			Object.DestroyImmediate(canvas.gameObject);
		}
		NpcModules.StripPart(copy);
		copy.transform.SetParent(null, false);
		copy.transform.position = new Vector3(0f, -5000f, 0f);
		// The copy is detached first. Destroying the holder while it is still the parent would
		// destroy the copy with it.
		Object.DestroyImmediate(holder);
		copy.SetActive(true);
		return copy;
	}

	// Копия спрайта, доступная для чтения пикселей: текстура может
	// быть нечитаемой или в формате сжатия.
	private static Texture2D Readable(Sprite sprite, int width, int height) {
		var source = sprite.texture;
		var rect = sprite.textureRect;
		var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
		var previous = RenderTexture.active;
		// Scale and offset pick out the sprite's rect in UV terms. For example, a 64 px rect at x
		// 128 in a 512 px texture gives scale 0.125 and offset 0.25.
		Graphics.Blit(source, temp, new Vector2(rect.width / source.width, rect.height / source.height), new Vector2(rect.x / source.width, rect.y / source.height));
		RenderTexture.active = temp;
		var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
		result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
		result.Apply();
		// The previous active render texture is restored before the temporary one is released.
		RenderTexture.active = previous;
		RenderTexture.ReleaseTemporary(temp);
		return result;
	}
}
