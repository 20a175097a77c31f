/*
 * Combines several rate limiters into one that allows an amount only if every limited member
 * allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using connectivity = Elnero.Playback.Client.Shared.Download.Interfaces;

namespace Elnero.Playback.Client.Shared.Download
{
    public class RateLimiterGroup : connectivity.IRateLimiter
    {
        private readonly List<connectivity.IRateLimiter> _limiters = new List<connectivity.IRateLimiter>();

        public void Add(connectivity.IRateLimiter limiter)
        {
            if (limiter == null)
            {
                throw new ArgumentNullException("limiter");
            }

            this._limiters.Add(limiter);
        }

        public Boolean Unlimited
        {
            // True for an empty group as well.
            get { return this._limiters.All(l => l.Unlimited); }
        }

        /// <summary>
        /// Members are asked in the order added and unlimited ones are skipped; the first refusal
        /// returns false at once and later members are not asked, and with no limited members the
        /// result is true.
        /// </summary>
        public Boolean TryProcess(Int32 amount)
        {
            foreach (connectivity.IRateLimiter limiter in this._limiters)
            {
                if (limiter.Unlimited == false && limiter.TryProcess(amount) == false)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
