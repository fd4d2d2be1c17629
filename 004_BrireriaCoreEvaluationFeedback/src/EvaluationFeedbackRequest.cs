/*
 * Posts a feedback model as the body of a request to one fixed relative endpoint through an
 * ICloudApisRequest. It returns only the response's status code and drops any payload. The
 * parameterless constructor builds a CloudApisRequest on the default HTTPS protocol.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.CloudPlatform;

namespace Brireria.Core.EvaluationFeedback;

public sealed class EvaluationFeedbackRequest
{
    public const string Endpoint = "v1/web-backend-service/evaluation/pc";

    private readonly ICloudApisRequest _client;

    public EvaluationFeedbackRequest()
    : this(new CloudApisRequest(HttpsProtocol.CreateDefault(), null))
    {
    }

    public EvaluationFeedbackRequest(ICloudApisRequest client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<int?> PostAsync(
        EvaluationFeedbackModel model,
        CancellationToken cancellationToken)
    {
        // The object type argument means the response body is not read into any typed form.
        var response = await _client.PostAsync<object>(
            Endpoint,
            null,
            null,
            model,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Code may be null, and the caller treats that as a failure.
        return response.Code;
    }
}
