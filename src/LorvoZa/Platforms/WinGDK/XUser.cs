/*
 * Holds the state of one signed-in user: platform handles, identity, avatar, avoid and mute lists,
 * age group and privileges. The setters are internal, so these values are filled by code in this
 * assembly. Each instance gets a new random DeviceId when it is created. The secure device address
 * is read lazily, the first time it is needed.
 */
using System;
using System.Collections.Generic;
using Unity.XGamingRuntime;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    public class XUser
    {
        /// -------------------------------------------------------------------
        /// Properties.

        public Guid                             DeviceId { get; } = Guid.NewGuid();
        public XUserHandle                      Handle { get; internal set; }
        public XUserLocalId                     LocalId { get; internal set; }
        public ulong                            XUID { get; internal set; }
        public string                           Gamertag { get; internal set; }
        public bool                             IsGuest { get; internal set; }
        public ulong[]                          AvoidList { get; internal set; }
        public ulong[]                          MuteList { get; internal set; }
        public byte[]                           ProfileImageBytes { get; internal set; }
        public Sprite                           ProfileImage { get; internal set; }
        public XblContextHandle                 UserContext { get; internal set; }
        public XUserAgeGroup                    AgeGroup { get; internal set; }

        /// <summary>
        /// The first read calls XUserService.ReadSecureDeviceAddress and caches the result. If that
        /// call returns null, the read is tried again on the next access.
        /// </summary>
        public string                           SecureDeviceAddress => _secureDeviceAddress ??= XUserService.ReadSecureDeviceAddress();
        /// <summary>
        /// The dictionary instance is fixed, but its entries can be changed by any caller.
        /// </summary>
        public Dictionary<XUserPrivilege, bool> Privileges { get; } = new Dictionary<XUserPrivilege, bool>();

        /// -------------------------------------------------------------------
        /// Backing fields.

        internal string _secureDeviceAddress;

        /// -------------------------------------------------------------------
        /// Ctor.

        public XUser() { }
    }
}
