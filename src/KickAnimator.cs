/*
 * Plays a 0.42-second procedural kick on any player's body by adding rotations to the spine.002,
 * thigh.R and shin.R bones in LateUpdate, on top of the pose those bones already have that frame.
 * Bones are looked up by name once, on the first trigger, and a bone that is not found is simply
 * not rotated.
 */
using UnityEngine;

namespace SpartanKick;

/// <summary>
/// Procedural kicking animation that rotates the spine, thigh and shin bones
/// during LateUpdate.
/// </summary>
[DefaultExecutionOrder(-100)]
internal class KickAnimator : MonoBehaviour
{
    private const float KickDuration = 0.42f;
    
    private GameNetcodeStuff.PlayerControllerB _player;
    private Transform _thighR;
    private Transform _shinR;
    private Transform _spine;
    
    /// <summary>
    /// Set before the search, so a failed lookup is never repeated; later triggers reuse whatever
    /// was found.
    /// </summary>
    private bool _bonesSearched;
    private bool _isKicking;
    private float _timer;

    public void TriggerKick()
    {
        if (!_bonesSearched) FindBones();
        // Resetting the timer makes a trigger during a kick restart it from the wind-up.
        _timer = 0f;
        _isKicking = true;
    }

    private void FindBones()
    {
        _bonesSearched = true;
        _player = GetComponent<GameNetcodeStuff.PlayerControllerB>();
        Transform root = (_player != null && _player.playerBodyAnimator != null)
            ? _player.playerBodyAnimator.transform
            : transform;

        _thighR = FindChildRecursive(root, "thigh.R");
        _shinR = FindChildRecursive(root, "shin.R");
        _spine = FindChildRecursive(root, "spine.002");
    }

    /// <summary>
    /// Depth-first search that returns the first match, so a duplicate name deep in an earlier
    /// branch wins over a shallower one in a later branch.
    /// </summary>
    private static Transform FindChildRecursive(Transform parent, string name)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name == name) return child;
            var result = FindChildRecursive(child, name);
            if (result != null) return result;
        }
        return null;
    }

    private void LateUpdate()
    {
        if (!_isKicking) return;

        _timer += Time.deltaTime;
        if (_timer >= KickDuration)
        {
            _isKicking = false;
            return;
        }

        // t runs 0..1 over the kick; e.g. t = 0.32 is strike phase 0.5, giving thigh -73.5, shin
        // 32.5 and spine 14 degrees.
        float t = _timer / KickDuration;

        // Keyframe easing interpolation:
        // Phase 1 (0% - 22%): wind-up (thigh pulls up and back, shin folds)
        // Phase 2 (22% - 42%): strike (snap forward, shin straightens, spine leans)
        // Phase 3 (42% - 65%): hold fully extended
        // Phase 4 (65% - 100%): recover (smooth interpolation back to resting)
        float thighAngle, shinAngle, spineAngle;
        if (t < 0.22f)
        {
            float phase = Mathf.SmoothStep(0f, 1f, t / 0.22f);
            thighAngle = Mathf.Lerp(0f, -55f, phase);
            shinAngle = Mathf.Lerp(0f, 70f, phase);
            spineAngle = Mathf.Lerp(0f, 10f, phase);
        }
        else if (t < 0.42f)
        {
            float phase = (t - 0.22f) / 0.2f;
            thighAngle = Mathf.Lerp(-55f, -92f, phase);
            shinAngle = Mathf.Lerp(70f, -5f, phase);
            spineAngle = Mathf.Lerp(10f, 18f, phase);
        }
        else if (t < 0.65f)
        {
            // Hold fully extended during peak impact frames
            thighAngle = -92f;
            shinAngle = -5f;
            spineAngle = 18f;
        }
        else
        {
            float phase = Mathf.SmoothStep(0f, 1f, (t - 0.65f) / 0.35f);
            thighAngle = Mathf.Lerp(-92f, 0f, phase);
            shinAngle = Mathf.Lerp(-5f, 0f, phase);
            spineAngle = Mathf.Lerp(18f, 0f, phase);
        }

        Vector3 axis = transform.right;

        // Pre-multiplying rotates each bone about the player's world-space right axis, on top of
        // the rotation it already holds.
        if (_spine != null) _spine.rotation = Quaternion.AngleAxis(spineAngle, axis) * _spine.rotation;
        if (_thighR != null) _thighR.rotation = Quaternion.AngleAxis(thighAngle, axis) * _thighR.rotation;
        if (_shinR != null) _shinR.rotation = Quaternion.AngleAxis(shinAngle, axis) * _shinR.rotation;
    }
}
