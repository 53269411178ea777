/*
 * Plays a screen-wide burst of decorative bomb explosions, using the game's own bomb prefab and
 * explosion sound captured when a battle starts. A Harmony postfix on the battle controller's
 * Start passes the prefab and audio manager to Remember, which caches them. Play later reads those
 * caches, falling back to a search of loaded assets, and starts a coroutine through RerollHud.
 * That coroutine spawns bombs at staggered random times, and each bomb schedules its own sound and
 * its own destruction as further coroutines. All waits use real time, so the effect keeps its pace
 * when game time is scaled or paused.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Battle.Attacks;
using Audio;

namespace PeglinRelicRerolls
{
    // Spawns bombs at random points across the screen. The spawned bombs skip the
    // toss and play their explode animation in place. They are inert decoration:
    // no physics body, no colliders, and they are drawn on the top sorting layer.
    internal static class BombCelebration
    {
        /// <summary>
        /// One shared generator for every random choice in the class: spawn delays, screen
        /// positions and bomb rotations.
        /// </summary>
        private static readonly System.Random Random = new System.Random();

        /// <summary>
        /// Delays are drawn from 0 to SpreadSeconds, so all 14 bombs appear within 1.2 seconds of
        /// Play. Each bang plays BangSeconds after its bomb spawns, and the bomb is destroyed
        /// ExplosionSeconds after spawning.
        /// </summary>
        private const int BombCount = 14;
        private const float SpreadSeconds = 1.2f;
        private const float BangSeconds = 0.3f;
        private const float ExplosionSeconds = 0.65f;
        /// <summary>
        /// Volume scale passed to PlayOneShot, applied on top of the source volume and its mixer
        /// group.
        /// </summary>
        private const float BangVolume = 0.6f;

        /// <summary>
        /// Caches filled by Remember. Each keeps its last non-null value, so a later battle with a
        /// missing field does not erase an earlier capture.
        /// </summary>
        private static GameObject _bombPrefab;
        private static AudioClip _bangSound;
        private static AudioMixerGroup _sfxMixer;
        private static AudioSource _audio;

        /// <summary>
        /// Reads the audio manager's private fields by name through Harmony's Traverse, and leaves
        /// a cache unchanged if its field is absent or null. The mixer group comes from the game's
        /// SFX source, so clips played here follow the same volume setting.
        /// </summary>
        public static void Remember(GameObject prefab, PegAudioManager audioManager)
        {
            if (prefab != null)
            {
                _bombPrefab = prefab;
            }
            if (audioManager != null)
            {
                Traverse fields = Traverse.Create(audioManager);
                AudioClip sound = fields.Field("_bombExplosionSfx").GetValue<AudioClip>();
                if (sound != null)
                {
                    _bangSound = sound;
                }
                AudioSource sfxSource = fields.Field("_sfxAudioSource").GetValue<AudioSource>();
                if (sfxSource != null && sfxSource.outputAudioMixerGroup != null)
                {
                    _sfxMixer = sfxSource.outputAudioMixerGroup;
                }
            }
        }

        /// <summary>
        /// Needs both a bomb prefab and a main camera; if either is missing it only logs a warning.
        /// Before any battle has run the prefab cache is empty and the asset search may find
        /// nothing, which is the case the message describes.
        /// </summary>
        public static void Play()
        {
            GameObject prefab = FindPrefab();
            Camera camera = Camera.main;
            if (prefab == null || camera == null)
            {
                Plugin.Log.LogWarning("Bomb celebration skipped: bomb prefab not loaded yet (fight a battle first).");
                return;
            }
            RerollHud.Ensure();
            RerollHud.RunCoroutine(Celebrate(prefab, camera));
        }

        private static GameObject FindPrefab()
        {
            if (_bombPrefab != null)
            {
                return _bombPrefab;
            }
            // Fallback search over all loaded objects, including assets that are not in a scene.
            // An invalid scene marks the prefab asset itself rather than a live bomb, and rigged
            // bombs are excluded.
            BombLob bomb = Resources.FindObjectsOfTypeAll<BombLob>()
                .FirstOrDefault(b => !b.isRigged && !b.gameObject.scene.IsValid());
            return bomb == null ? null : bomb.gameObject;
        }

        private static IEnumerator Celebrate(GameObject prefab, Camera camera)
        {
            // The last entry in SortingLayer.layers is the frontmost layer. With no layers, id 0
            // (the default layer) is used.
            int topLayer = SortingLayer.layers.Length > 0
                ? SortingLayer.layers[SortingLayer.layers.Length - 1].id
                : 0;
            // Fourteen delays in [0, 1.2), sorted ascending, so the loop below only ever waits for
            // the gap to the next one. For example, delays 0.10, 0.10 and 0.55 give a wait of
            // 0.10, two spawns back to back, then a wait of 0.45.
            float[] schedule = Enumerable.Range(0, BombCount)
                .Select(_ => (float)Random.NextDouble() * SpreadSeconds)
                .OrderBy(delay => delay)
                .ToArray();
            float elapsed = 0f;
            foreach (float delay in schedule)
            {
                if (delay > elapsed)
                {
                    yield return new WaitForSecondsRealtime(delay - elapsed);
                    elapsed = delay;
                }
                // The camera can be destroyed during a wait, for instance by a scene change; the
                // remaining bombs are then dropped.
                if (camera == null)
                {
                    yield break;
                }
                // Viewport coordinates keep the bombs inside the visible area with a margin: x
                // from 0.05 to 0.95 and y from 0.08 to 0.92 of the screen.
                Vector3 position = camera.ViewportToWorldPoint(new Vector3(
                    0.05f + (float)Random.NextDouble() * 0.9f,
                    0.08f + (float)Random.NextDouble() * 0.84f,
                    0f));
                // A viewport z of 0 lands at the camera's own z; resetting it puts the bomb on the
                // z 0 plane in front of the camera.
                position.z = 0f;
                SpawnExplosion(prefab, position, topLayer);
            }
        }

        private static void SpawnExplosion(GameObject prefab, Vector3 position, int sortingLayer)
        {
            // Each bomb gets a random spin about z, so neighbouring explosions don't look
            // identical.
            GameObject bomb = UnityEngine.Object.Instantiate(
                prefab,
                position,
                Quaternion.Euler(0f, 0f, (float)Random.NextDouble() * 360f));
            // Disabling the component stops its per-frame Unity callbacks on this copy. The
            // toss-complete callback is cleared first, so nothing is invoked from it.
            BombLob lob = bomb.GetComponent<BombLob>();
            if (lob != null)
            {
                lob.OnBombTossComplete = null;
                lob.enabled = false;
            }
            // With simulation off, the body neither falls nor moves, so the bomb stays where it
            // was spawned.
            Rigidbody2D body = bomb.GetComponent<Rigidbody2D>();
            if (body != null)
            {
                body.isKinematic = true;
                body.velocity = Vector2.zero;
                body.simulated = false;
            }
            // Colliders on the bomb and on all its children are turned off, so it cannot collide
            // with or trigger anything in the scene.
            foreach (Collider2D collider in bomb.GetComponentsInChildren<Collider2D>())
            {
                collider.enabled = false;
            }
            // Every renderer goes to the frontmost layer at order 1000, so the bomb also draws
            // over sprites on that layer with a lower order.
            foreach (Renderer renderer in bomb.GetComponentsInChildren<Renderer>())
            {
                renderer.sortingLayerID = sortingLayer;
                renderer.sortingOrder = 1000;
            }
            Animator animator = bomb.GetComponent<Animator>();
            if (animator != null)
            {
                // Unscaled time keeps the animation in step with the realtime waits, even when the
                // game's time scale is 0.
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                animator.SetTrigger("explode");
            }
            // Each bomb schedules its own bang and its own removal, so overlapping bombs each make
            // a sound.
            RerollHud.RunCoroutine(BangAfter(BangSeconds));
            RerollHud.RunCoroutine(DestroyAfter(bomb, ExplosionSeconds));
        }

        /// <summary>
        /// Looks up the clip and the source only when the bang is due, so a sound captured in the
        /// meantime can still be used. If either is missing, the bang is skipped.
        /// </summary>
        private static IEnumerator BangAfter(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            AudioClip clip = FindBangSound();
            AudioSource source = AudioPlayer();
            if (clip != null && source != null)
            {
                source.PlayOneShot(clip, BangVolume);
            }
        }

        private static AudioClip FindBangSound()
        {
            if (_bangSound != null)
            {
                return _bangSound;
            }
            // Fallback when no battle has supplied the clip: any loaded PegSfx that has a bomb
            // explosion clip set.
            PegSfx sfx = Resources.FindObjectsOfTypeAll<PegSfx>()
                .FirstOrDefault(s => s.BombExplosionSfx != null);
            return sfx == null ? null : sfx.BombExplosionSfx;
        }

        // A source for our own clips, in the SFX mixer group so the settings SFX
        // volume applies. Kept across scene loads, so it survives leaving battle.
        private static AudioSource AudioPlayer()
        {
            // Created once and kept across scene loads. Spatial blend 0 gives plain 2D output, and
            // ignoreListenerPause lets the source play while the AudioListener is paused.
            if (_audio == null)
            {
                GameObject holder = new GameObject("PeglinRelicRerollsAudio");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _audio = holder.AddComponent<AudioSource>();
                _audio.playOnAwake = false;
                _audio.spatialBlend = 0f;
                _audio.ignoreListenerPause = true;
            }
            // Checked on every call, because Remember may capture the mixer group after the source
            // was created.
            if (_sfxMixer != null && _audio.outputAudioMixerGroup != _sfxMixer)
            {
                _audio.outputAudioMixerGroup = _sfxMixer;
            }
            return _audio;
        }

        private static IEnumerator DestroyAfter(GameObject target, float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            // A bomb already destroyed elsewhere, for example by its scene unloading, compares
            // equal to null in Unity and is skipped.
            if (target != null)
            {
                UnityEngine.Object.Destroy(target);
            }
        }
    }

    /// <summary>
    /// Postfix on the battle controller's Start. Harmony fills ____tossableBombPrefab from the
    /// controller's private _tossableBombPrefab field, and the audio manager is looked up on the
    /// same GameObject. Either may be null, and Remember ignores null values.
    /// </summary>
    [HarmonyPatch(typeof(Battle.BattleController), "Start")]
    internal static class RememberBombPrefabPatch
    {
        private static void Postfix(Battle.BattleController __instance, GameObject ____tossableBombPrefab)
        {
            BombCelebration.Remember(____tossableBombPrefab, __instance.GetComponent<PegAudioManager>());
        }
    }
}
