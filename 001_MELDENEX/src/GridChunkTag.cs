/*
 * Declares an empty Unity component with no fields or behaviour; attaching it adds only its type.
 */
using UnityEngine;

namespace MELDENEX
{
    public class GridChunkTag : MonoBehaviour
    {
    }
}
