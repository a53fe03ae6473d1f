/*
 * Stand-in for the Windows security package (secur32) calls that single sign-on makes, as
 * 001_Nordalix/src/SSPI/SSPI.cs declares them. There is no Kerberos domain here: the "token" that
 * InitializeSecurityContext writes is the text "SSPI:<user name>" naming the operating-system user
 * that runs the process, and the server stand-in reads that name back.
 * Built into libsecur32.so beside the library's assembly (see 001_Nordalix/Nordalix.Data.csproj).
 */
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define SEC_E_OK 0
#define SEC_E_INSUFFICIENT_MEMORY ((int32_t)0x80090300)
#define SEC_E_INVALID_HANDLE ((int32_t)0x80090301)
#define SEC_E_SECPKG_NOT_FOUND ((int32_t)0x80090305)
#define SEC_E_INVALID_TOKEN ((int32_t)0x80090308)

typedef struct { void *lower, *upper; } SecHandle;
typedef struct { uint32_t low; int32_t high; } TimeStamp;
typedef struct { int32_t cbBuffer, BufferType; void *pvBuffer; } SecBuffer;
typedef struct { int32_t ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;

static int credentials;

int32_t AcquireCredentialsHandle(const char *principal, const char *package, int32_t use, void *logonId,
	void *authData, int32_t getKeyFn, void *getKeyArgument, SecHandle *credential, TimeStamp *expiry)
{
	if (credential == NULL || package == NULL)
		return SEC_E_INVALID_HANDLE;
	if (strcmp(package, "Kerberos") != 0)
		return SEC_E_SECPKG_NOT_FOUND;
	credential->lower = &credentials;
	credential->upper = (void *)(intptr_t)use;
	if (expiry != NULL)
		expiry->low = 0, expiry->high = 0x7fffffff;
	return SEC_E_OK;
}

int32_t InitializeSecurityContext(SecHandle *credential, void *context, const char *target, int32_t contextReq,
	int32_t reserved1, int32_t dataRep, void *input, int32_t reserved2, SecHandle *newContext,
	SecBufferDesc *output, uint32_t *contextAttr, TimeStamp *expiry)
{
	if (credential == NULL || credential->lower != &credentials || newContext == NULL)
		return SEC_E_INVALID_HANDLE;
	if (output == NULL || output->cBuffers < 1 || output->pBuffers == NULL || output->pBuffers[0].pvBuffer == NULL)
		return SEC_E_INVALID_TOKEN;

	struct passwd *user = getpwuid(geteuid());
	char token[512];
	int length = snprintf(token, sizeof token, "SSPI:%s", user != NULL ? user->pw_name : "");
	if (length < 0 || length >= (int)sizeof token || length > output->pBuffers[0].cbBuffer)
		return SEC_E_INSUFFICIENT_MEMORY;

	memcpy(output->pBuffers[0].pvBuffer, token, length);
	output->pBuffers[0].cbBuffer = length;
	newContext->lower = credential->lower;
	newContext->upper = newContext;
	if (contextAttr != NULL)
		*contextAttr = (uint32_t)contextReq;
	if (expiry != NULL)
		expiry->low = 0, expiry->high = 0x7fffffff;
	return SEC_E_OK;
}
