/*
 * Declares the contracts the player queries for features: common capability flags, an aspect-ratio
 * override keyed by license address and frame size, and a play-speed range with selectable values.
 */
#pragma warning disable 1591

namespace Garteria {
    
    
    /// <summary>
    /// ICommonFeatures Interface
    /// </summary>
    public interface ICommonFeatures {
        
        bool CanChangePlaySpeed { get; }
        
        bool CanUseMultiLanguage { get; }

    }
}

#pragma warning restore 1591

namespace Garteria {
using System;
	public interface IFixAspectRatio
	{
		Tuple<int, int> GetOverrideAspectRatio(string la_url, int width, int height);
	}
	public interface IPlaySpeedControl
	{
		decimal Minimum { get; }
		decimal Maximum { get; }
		decimal[] ComboItems { get; }
	}
}
