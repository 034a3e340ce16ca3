using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>
    /// A plugin that wants to see every ZDO of the loaded world, a pass at a time.
    /// </summary>
    public interface IWorldScanConsumer
    {
        void BeginPass();

        void Visit(ZDO zdo, int prefabHash);

        void EndPass(float realtimeNow);
    }

    /// <summary>
    /// Walks the loaded world's ZDOs for its consumers, a few hundred a frame, pass after pass.
    /// </summary>
    public class WorldScanner
    {
        private const int ZdosPerFrame = 500;

        private readonly List<IWorldScanConsumer> _consumers = new List<IWorldScanConsumer>();

        // index of the next ZDO; -1 between passes
        private int _next = -1;

        /// <summary>
        /// Each consumer once.
        /// </summary>
        public void Add(IWorldScanConsumer consumer)
        {
            if (!_consumers.Contains(consumer))
            {
                _consumers.Add(consumer);
            }
        }

        /// <summary>
        /// Once a frame, from the core's Update. Does nothing without consumers or a loaded world.
        /// </summary>
        public void Update()
        {
            if (_consumers.Count == 0 || ZDOMan.instance == null)
            {
                return;
            }

            List<ZDO> zdos = ZDOMan.instance.m_objects;
            if (_next < 0)
            {
                _consumers.ForEach(c => c.BeginPass());
                _next = 0;
            }

            for (int end = Math.Min(zdos.Count, _next + ZdosPerFrame); _next < end; _next++)
            {
                ZDO zdo = zdos[_next];
                _consumers.ForEach(c => c.Visit(zdo, zdo.GetPrefab()));
            }

            if (_next >= zdos.Count)
            {
                _consumers.ForEach(c => c.EndPass(Time.realtimeSinceStartup));
                _next = -1;
            }
        }
    }
}
