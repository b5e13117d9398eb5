/*
 * Builds a first-person leg and arm for the local player by cloning parts of the animated body,
 * then plays a leg kick on the clones for 0.42 seconds. The first trigger creates the clones,
 * writes a property into the body renderer's property block and hides the clones. Later triggers
 * show them only when the setting is on, the player model renderer is disabled and the player is
 * inside the factory. The curve has the same wind-up as KickAnimator but a longer strike (to 47%)
 * and a later recovery (from 70%).
 */
using UnityEngine;
using GameNetcodeStuff;

namespace SpartanKick;

[DefaultExecutionOrder(500)]
internal class FirstPersonKickVisual : MonoBehaviour
{
    private Transform _thigh;
    private Transform _shin;
    private Transform _foot;
    private Transform _armTorso;
    private Transform _armLeft;
    private Transform _handLeft;
    private Renderer _foreArmRenderer;
    private Quaternion _thighRest;
    private Quaternion _shinRest;
    
    /// <summary>
    /// Starts at zero, so the curve also runs as soon as the component is added; after reaching
    /// KickDuration, LateUpdate does nothing until the next trigger resets it.
    /// </summary>
    private float _timer;
    private const float KickDuration = 0.42f;
    private bool _visualsReady;

    public void TriggerKick(PlayerControllerB player)
    {
        // Initialization takes the place of the visibility update on the first trigger, so the
        // clones stay hidden during that first kick.
        if (!_visualsReady) InitializeBody(player);
        else UpdateVisibility(player);

        _timer = 0f;
    }

    private void InitializeBody(PlayerControllerB player)
    {
        _visualsReady = true;
        var localVisor = player.localVisor;
        var body = player.thisPlayerBody;
        var animRoot = player.playerBodyAnimator.transform;

        var animArm = animRoot.Find("spine.002/shoulder.L/arm.L")?.gameObject;
        var handObject = body.Find("spine.002/shoulder.L/arm.L/forearm.L/hand.L/HandObject_L")?.gameObject;

        if (animArm != null && handObject != null)
        {
            var fpTorso = Instantiate(animArm);
            fpTorso.name = "SK_FP_Torso";
            // Scale divides by the visor's y scale, e.g. a visor scale of 0.5 doubles the clone;
            // the torso clone then sits at the origin of HandObject_L with no extra rotation.
            fpTorso.transform.localScale = Vector3.one * (3.65f / localVisor.localScale.y);
            fpTorso.transform.SetParent(handObject.transform, false);
            fpTorso.transform.localPosition = Vector3.zero;
            fpTorso.transform.localRotation = Quaternion.identity;
            _armTorso = fpTorso.transform;

            _armLeft = fpTorso.transform.Find("arm.L");
            _handLeft = fpTorso.transform.Find("arm.L/forearm.L/hand.L");
            
            _foreArmRenderer = _armLeft?.Find("forearm.L")?.GetComponent<Renderer>();
        }

        var animThigh = animRoot.Find("spine/thigh.R")?.gameObject;
        if (animThigh != null)
        {
            var fpThigh = Instantiate(animThigh);
            fpThigh.name = "SK_FP_Thigh";
            // The thigh clone is attached to the local visor at a fixed offset, with the same
            // inverse-visor scaling.
            fpThigh.transform.SetParent(localVisor, false);
            fpThigh.transform.localPosition = new Vector3(0f, 0.22f, -0.25f);
            fpThigh.transform.localRotation = Quaternion.identity;
            fpThigh.transform.localScale = Vector3.one * (0.00999f / localVisor.localScale.y);
            _thigh = fpThigh.transform;

            _shin = _thigh.Find("shin.R");
            _thighRest = _thigh.localRotation;
            _shinRest = _shin?.localRotation ?? Quaternion.identity;
            _foot = _thigh.Find("toes.R");
        }

        // MaterialPropertyBlock hiding
        var renderer = player.playerBodyAnimator.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (renderer != null)
        {
            // Reading the existing block first keeps any per-renderer values already set, so only
            // this one property is overwritten.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetInt("unity_rendering_perspectiveMask", 2);
            renderer.SetPropertyBlock(block);
        }

        SetFPVisibility(false);
    }

    private void UpdateVisibility(PlayerControllerB player)
    {
        // All three conditions must hold for the clones to be shown.
        bool show = Plugin.ShowFirstPersonLeg.Value && !player.thisPlayerModel.enabled && player.isInsideFactory;
        SetFPVisibility(show);
    }

    private void SetFPVisibility(bool show)
    {
        if (_thigh != null) _thigh.gameObject.SetActive(show);
        if (_armTorso != null) _armTorso.gameObject.SetActive(show);
    }

    private void LateUpdate()
    {
        if (_timer >= KickDuration) return;

        _timer += Time.deltaTime;
        float t = _timer / KickDuration;

        // Keyframe easing
        float thighAngle, shinAngle;
        if (t < 0.22f)
        {
            float phase = Mathf.SmoothStep(0f, 1f, t / 0.22f);
            thighAngle = Mathf.Lerp(0f, -55f, phase);
            shinAngle = Mathf.Lerp(0f, 70f, phase);
        }
        else if (t < 0.47f)
        {
            float phase = (t - 0.22f) / 0.25f;
            thighAngle = Mathf.Lerp(-55f, -92f, phase);
            shinAngle = Mathf.Lerp(70f, -5f, phase);
        }
        else if (t < 0.70f)
        {
            thighAngle = -92f;
            shinAngle = -5f;
        }
        else
        {
            float phase = Mathf.SmoothStep(0f, 1f, (t - 0.70f) / 0.30f);
            thighAngle = Mathf.Lerp(-92f, 0f, phase);
            shinAngle = Mathf.Lerp(-5f, 0f, phase);
        }

        // Apply local bone rotations during LateUpdate (overrides animator default poses)
        if (_thigh != null)
        {
            // Each angle is applied about the parent's X axis, before the pose the clone had when
            // it was built; e.g. at t = 0.6 the hold phase gives thigh -92 and shin -5 degrees.
            _thigh.localRotation = Quaternion.Euler(thighAngle, 0f, 0f) * _thighRest;
        }
        if (_shin != null)
        {
            _shin.localRotation = Quaternion.Euler(shinAngle, 0f, 0f) * _shinRest;
        }
    }

    private void OnDestroy()
    {
        // The clones sit under the visor and the hand object, so they are destroyed here
        // explicitly when this component goes away.
        if (_thigh != null) Destroy(_thigh.gameObject);
        if (_armTorso != null) Destroy(_armTorso.gameObject);
    }
}
