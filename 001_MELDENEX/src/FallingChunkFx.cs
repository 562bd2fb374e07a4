/*
 * Drives two short-lived visual effects that animate themselves every frame and remove their own
 * GameObject once finished, calling VisualFactory.FxDone right before Destroy.
 */
using UnityEngine;

namespace MELDENEX
{
    // 부서진 조각 — 튀어 오르다 떨어지며 사라진다.
    public class FallingChunkFx : MonoBehaviour
    {
        float _life;
        Vector3 _vel;
        Vector3 _spin;

        void Start()
        {
            _vel = new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(0.5f, 1.6f), Random.Range(-0.8f, 0.8f));
            _spin = Random.insideUnitSphere * 240f;
        }
        void Update()
        {
            _life += Time.deltaTime;
            // Gravity of 14 units/s² pulls the vertical speed down each frame; the largest start
            // speed of 1.6 turns negative after about 0.11 s (1.6 / 14).
            _vel.y -= 14f * Time.deltaTime;
            transform.position += _vel * Time.deltaTime;
            transform.Rotate(_spin * Time.deltaTime);
            if (_life > 1.4f || transform.position.y < -1f)
            {
                VisualFactory.FxDone();
                Destroy(gameObject);
            }
        }
    }

    // 먼지 — 부풀어 떠오르며 사라진다.
    public class DustPuffFx : MonoBehaviour
    {
        float _life;
        void Update()
        {
            _life += Time.deltaTime;
            transform.localScale += Vector3.one * (1.8f * Time.deltaTime);
            transform.position += Vector3.up * (0.4f * Time.deltaTime);
            if (_life > 0.9f)
            {
                VisualFactory.FxDone();
                Destroy(gameObject);
            }
        }
    }
}
