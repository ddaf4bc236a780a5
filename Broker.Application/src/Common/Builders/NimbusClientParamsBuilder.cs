/*
 * A fluent builder for NimbusClientParams. Create wires the setting repository, encryption service
 * and certificate generator into one new params object. Each With method sets fields on that same
 * object and returns the builder for chaining. Build returns that instance itself, so a With call
 * made after Build also changes the object already returned. Any field not set keeps its default.
 */
using System.Collections.Generic;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Factories.Params;
using Broker.Application.Common.Interfaces;

namespace Broker.Application.Common.Builders
{
    public class NimbusClientParamsBuilder
    {
        private readonly NimbusClientParams _nimbusClientParams;

        /// <summary>
        /// The constructor is private, so instances come only from Create.
        /// </summary>
        private NimbusClientParamsBuilder(ISettingRepository settingRepository, IEncryptionService encryptionService, ICertificateGenerator certificateGenerator)
        {
            _nimbusClientParams = new NimbusClientParams
            {
                CertificateGenerator = certificateGenerator,
                Settings = settingRepository,
                EncryptionService = encryptionService
            };
        }

        /// <summary>
        /// Every call returns the same object, not a copy.
        /// </summary>
        public NimbusClientParams Build()
        {
            return _nimbusClientParams;
        }

        public NimbusClientParamsBuilder WithProfileIdentifier(string profileIdentifier)
        {
            _nimbusClientParams.ProfileIdentifier = profileIdentifier;
            return this;
        }

        /// <summary>
        /// The list reference is stored as given, so later changes to the caller's list show up in
        /// the params.
        /// </summary>
        public NimbusClientParamsBuilder WithGroup(List<string> groups)
        {
            _nimbusClientParams.Groups = groups;
            return this;
        }

        public NimbusClientParamsBuilder WithPrivateNetworkDomain(string privateNetworkDomain)
        {
            _nimbusClientParams.PrivateNetworkDomain = privateNetworkDomain;
            return this;
        }

        /// <summary>
        /// Both latencies are set together and cannot be set one at a time.
        /// </summary>
        public NimbusClientParamsBuilder WithReadWriteLatency(decimal readLatency, decimal writeLatency)
        {
            _nimbusClientParams.ReadLatency = readLatency;
            _nimbusClientParams.WriteLatency = writeLatency;
            return this;
        }

        /// <summary>
        /// Null for either value leaves that time unset in the params.
        /// </summary>
        public NimbusClientParamsBuilder WithLastReadWrite(System.DateTime? lastRead, System.DateTime? lastWrite)
        {
            _nimbusClientParams.LastRead = lastRead;
            _nimbusClientParams.LastWrite = lastWrite;
            return this;
        }

        /// <summary>
        /// The value is in seconds and is stored unchanged in TimeoutSec.
        /// </summary>
        public NimbusClientParamsBuilder WithTimeout(int timeoutInSeconds)
        {
            _nimbusClientParams.TimeoutSec = timeoutInSeconds;
            return this;
        }

        public NimbusClientParamsBuilder WithIsOnline(bool isOnline)
        {
            _nimbusClientParams.IsOnline = isOnline;
            return this;
        }

        /// <summary>
        /// This is the only way to get a builder.
        /// </summary>
        public static NimbusClientParamsBuilder Create(ISettingRepository settingRepository, IEncryptionService encryptionService, ICertificateGenerator certificateGenerator)
        {
            return new NimbusClientParamsBuilder(settingRepository, encryptionService, certificateGenerator);
        }
    }
}
