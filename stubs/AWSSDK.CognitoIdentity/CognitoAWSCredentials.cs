// Stand-in for Amazon.CognitoIdentity.CognitoAWSCredentials (the sign-in service is not rebuilt here):
// it takes the identity pool and region the program passes and hands out fixed placeholder credentials.
using Amazon;
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : AWSCredentials
    {
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
        }

        public override ImmutableCredentials GetCredentials()
        {
            return new ImmutableCredentials("stand-in-access-key", "stand-in-secret-key", null);
        }
    }
}
