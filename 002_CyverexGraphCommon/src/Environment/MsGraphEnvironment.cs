/*
 * Defines the fixed set of graph clouds, each pairing an authority base URI with a graph resource
 * URI from KnownEndpoints. The static constructor builds seven instances, exposes them as static
 * fields and registers each one under an MsGraphEnvironmentType key. GetByType is the lookup
 * GraphEnvironment uses to turn a type into a preset. The constructor is private, so no other
 * instances exist, and the dictionary is only written in the static constructor.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Graph.Common.Environment
{
    public sealed class MsGraphEnvironment
    {
        /// <summary>
        /// Maps each enum value to its preset. It is filled once in the static constructor and only
        /// read afterwards, by GetByType.
        /// </summary>
        private static readonly Dictionary<MsGraphEnvironmentType, MsGraphEnvironment> _registeredEnvironments;

        public static readonly MsGraphEnvironment Global;
        public static readonly MsGraphEnvironment US;
        public static readonly MsGraphEnvironment Germany;
        public static readonly MsGraphEnvironment China;
        public static readonly MsGraphEnvironment AzureUS;
        public static readonly MsGraphEnvironment PPE;
        public static readonly MsGraphEnvironment OneBox;

        static MsGraphEnvironment()
        {
            _registeredEnvironments = new Dictionary<MsGraphEnvironmentType, MsGraphEnvironment>();

            Global = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.GlobalAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpoint)
            };
            US = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.USAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpointUS)
            };
            Germany = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.GermanyAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpointGermany)
            };
            China = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.ChinaAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpointChina)
            };
            AzureUS = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.AzureUSAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpointAzureUS)
            };
            PPE = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.PPEAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpointPPE)
            };
            OneBox = new MsGraphEnvironment
            {
                AuthorityEndpoint = new Uri(KnownEndpoints.OneBoxAuthorityEndpoint),
                ResourceEndpoint = new Uri(KnownEndpoints.MsGraphEndpointOneBox)
            };
            
            // Registration has to follow the assignments above because it stores those static
            // fields. Three enum names differ from their field names: AzureUSGovernmentCloud maps
            // to AzureUS, AzurePPE to PPE and AzureOneBox to OneBox.
            _registeredEnvironments[MsGraphEnvironmentType.Global] = Global;
            _registeredEnvironments[MsGraphEnvironmentType.US] = US;
            _registeredEnvironments[MsGraphEnvironmentType.Germany] = Germany;
            _registeredEnvironments[MsGraphEnvironmentType.China] = China;
            _registeredEnvironments[MsGraphEnvironmentType.AzureUSGovernmentCloud] = AzureUS;
            _registeredEnvironments[MsGraphEnvironmentType.AzurePPE] = PPE;
            _registeredEnvironments[MsGraphEnvironmentType.AzureOneBox] = OneBox;
        }

        private MsGraphEnvironment()
        {
        }

        internal static MsGraphEnvironment GetByType(MsGraphEnvironmentType type)
        {
            // For a type that was not registered in the static constructor, the dictionary indexer
            // throws KeyNotFoundException instead of returning null.
            return _registeredEnvironments[type];
        }

        /// <summary>
        /// These Uri objects are shared by every user of the preset. GraphEnvironment stores clones
        /// or newly built URIs derived from them, not these instances.
        /// </summary>
        public Uri AuthorityEndpoint { get; private set; }

        public Uri ResourceEndpoint { get; private set; }
    }
}
