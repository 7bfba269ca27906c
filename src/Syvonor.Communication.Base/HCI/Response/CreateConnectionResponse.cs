/*
 * Represents the result of a connection attempt by pairing an LE create-connection response with
 * the resulting connection. The constructor requires a connection exactly when the result is
 * successful. The static factories build a failure from a response, from a failed command status
 * or from a raw status and phase, and build a success from a successful response and its
 * connection.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.HCI.Response;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class CreateConnectionResponse
    {
        #region properties

        public bool IsSuccess { get; }
        public LeCreateConnectionResponse Response { get; }
        public virtual IConnection Connection { get; }

        #endregion

        #region constructor

        /// <summary>
        /// Either mismatch between isSuccess and connection throws ArgumentNullException; the
        /// response argument itself is not checked here.
        /// </summary>
        public CreateConnectionResponse(LeCreateConnectionResponse response, IConnection connection, bool isSuccess)
        {
            // If isSuccess and connection null - throw exception
            if (isSuccess && connection == null)
            {
                throw new ArgumentNullException(nameof(connection), $"{nameof(connection)} cannot be null when {nameof(IsSuccess)} is true");
            }
            // If not isSuccess and connection not null - throw exception
            if (!isSuccess && connection != null)
            {
                throw new ArgumentNullException(nameof(connection), $"{nameof(connection)} should be null when {nameof(IsSuccess)} is false");
            }
            Response = response;
            Connection = connection;
            // Set IsSuccess
            IsSuccess = isSuccess;
        }

        public static CreateConnectionResponse CreateResultFailure(LeCreateConnectionResponse response)
        {
            return new CreateConnectionResponse(response, null, false);
        }

        /// <summary>
        /// Turns a failed command status into a failure whose error response records ConnectPhase
        /// as the failed phase; a successful status is rejected because it carries no error.
        /// </summary>
        public static CreateConnectionResponse CreateResultFailure(CommandStatusResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (response.IsSuccess)
            {
                throw new ArgumentException("Expected failed response", nameof(response));
            }

            return new CreateConnectionResponse(
                LeCreateConnectionResponse.CreateErrorResponse(response.Status, ConnectFailPhase.ConnectPhase), null, false);
        }

        /// <summary>
        /// Builds the error response from a raw status and a phase chosen by the caller, with no
        /// check that the status is nonzero.
        /// </summary>
        public static CreateConnectionResponse CreateResultFailure(byte status, ConnectFailPhase failedPhase)
        {
            return new CreateConnectionResponse(LeCreateConnectionResponse.CreateErrorResponse(status, failedPhase), null, false);
        }

        /// <summary>
        /// All three checks run before construction, so a success built here holds a non-null
        /// response that reports IsSuccess and a non-null connection.
        /// </summary>
        public static CreateConnectionResponse CreateResultSuccess(LeCreateConnectionResponse response, IConnection connection)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
            if (!response.IsSuccess)
            {
                throw new ArgumentException("Expected IsSuccess response", nameof(response));
            }

            return new CreateConnectionResponse(response, connection, true);
        }

        #endregion

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"IsSuccess: {IsSuccess}";
        }
    }
}
