/*
 * Enumerates three rating categories: Design, Favorite and Mechanics.
 */
using UnityEngine;

public enum RatingType
{
    Design,
    Favorite,
    Mechanics
}
