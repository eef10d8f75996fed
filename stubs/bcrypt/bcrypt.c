/*
 * Stand-in for Windows' CNG library, bcrypt.dll, so that V2BoxCrypto.DecryptAesGcm runs on Linux
 * under Mono, which looks for bcrypt.dll as libbcrypt.so beside the assembly. It holds only the
 * calls DecryptAesGcm makes: AES in GCM chaining mode, decryption with the authenticated cipher
 * mode info. AES-GCM itself is handed on to OpenSSL's libcrypto.
 * Build: gcc -shared -fPIC -o libbcrypt.so bcrypt.c -lcrypto
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

typedef int32_t NTSTATUS;
#define STATUS_SUCCESS            0
#define STATUS_INVALID_HANDLE     ((NTSTATUS)0xC0000008)
#define STATUS_INVALID_PARAMETER  ((NTSTATUS)0xC000000D)
#define STATUS_NOT_SUPPORTED      ((NTSTATUS)0xC00000BB)
#define STATUS_BUFFER_TOO_SMALL   ((NTSTATUS)0xC0000023)
#define STATUS_AUTH_TAG_MISMATCH  ((NTSTATUS)0xC000A002)

#define ALG_MAGIC 0x414C4731u
#define KEY_MAGIC 0x4B455931u

typedef struct { uint32_t magic; int gcm; } alg_handle;
typedef struct { uint32_t magic; int gcm; int len; unsigned char secret[32]; } key_handle;

/* The layout of BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO, as V2BoxCrypto.cs lays it out. */
typedef struct {
    uint32_t cbSize;
    uint32_t dwInfoVersion;
    unsigned char *pbNonce;
    uint32_t cbNonce;
    unsigned char *pbAuthData;
    uint32_t cbAuthData;
    unsigned char *pbTag;
    uint32_t cbTag;
    unsigned char *pbMacContext;
    uint32_t cbMacContext;
    uint32_t cbAAD;
    uint64_t cbData;
    uint32_t dwFlags;
} auth_info;

/* Strings arrive as UTF-16, as CNG takes them. */
static int wide_equals(const uint16_t *w, const char *s)
{
    if (w == NULL) return 0;
    for (; *s; w++, s++) if (*w != (uint16_t)*s) return 0;
    return *w == 0;
}

NTSTATUS BCryptOpenAlgorithmProvider(void **phAlgorithm, const uint16_t *pszAlgId, const uint16_t *pszImplementation, uint32_t dwFlags)
{
    (void)pszImplementation; (void)dwFlags;
    if (phAlgorithm == NULL) return STATUS_INVALID_PARAMETER;
    if (!wide_equals(pszAlgId, "AES")) return STATUS_NOT_SUPPORTED;
    alg_handle *alg = calloc(1, sizeof(alg_handle));
    alg->magic = ALG_MAGIC;
    *phAlgorithm = alg;
    return STATUS_SUCCESS;
}

NTSTATUS BCryptSetProperty(void *hObject, const uint16_t *pszProperty, const unsigned char *pbInput, int32_t cbInput, uint32_t dwFlags)
{
    (void)dwFlags;
    alg_handle *alg = hObject;
    if (alg == NULL || alg->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
    if (!wide_equals(pszProperty, "ChainingMode") || pbInput == NULL || cbInput < 2) return STATUS_NOT_SUPPORTED;
    /* The zeroed copy keeps the comparison inside the buffer whatever cbInput holds. */
    uint16_t value[32] = { 0 };
    if (cbInput > (int32_t)sizeof(value)) return STATUS_INVALID_PARAMETER;
    memcpy(value, pbInput, cbInput);
    if (!wide_equals(value, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
    alg->gcm = 1;
    return STATUS_SUCCESS;
}

NTSTATUS BCryptGenerateSymmetricKey(void *hAlgorithm, void **phKey, void *pbKeyObject, int32_t cbKeyObject, const unsigned char *pbSecret, int32_t cbSecret, uint32_t dwFlags)
{
    (void)pbKeyObject; (void)cbKeyObject; (void)dwFlags;
    alg_handle *alg = hAlgorithm;
    if (alg == NULL || alg->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
    if (phKey == NULL || pbSecret == NULL || (cbSecret != 16 && cbSecret != 24 && cbSecret != 32)) return STATUS_INVALID_PARAMETER;
    key_handle *key = calloc(1, sizeof(key_handle));
    key->magic = KEY_MAGIC;
    /* As in CNG, the key keeps the chaining mode its provider had when it was made. */
    key->gcm = alg->gcm;
    key->len = cbSecret;
    memcpy(key->secret, pbSecret, cbSecret);
    *phKey = key;
    return STATUS_SUCCESS;
}

NTSTATUS BCryptDecrypt(void *hKey, const unsigned char *pbInput, int32_t cbInput, void *pPaddingInfo, unsigned char *pbIV, int32_t cbIV,
                       unsigned char *pbOutput, int32_t cbOutput, int32_t *pcbResult, uint32_t dwFlags)
{
    (void)pbIV; (void)cbIV; (void)dwFlags;
    key_handle *key = hKey;
    auth_info *info = pPaddingInfo;
    if (key == NULL || key->magic != KEY_MAGIC) return STATUS_INVALID_HANDLE;
    if (!key->gcm || info == NULL || info->cbSize < sizeof(auth_info) || info->pbNonce == NULL || info->cbNonce == 0 ||
        info->pbTag == NULL || info->cbTag < 12 || info->cbTag > 16 || cbInput < 0 || pcbResult == NULL) return STATUS_INVALID_PARAMETER;
    if (pbOutput == NULL || cbOutput < cbInput) return STATUS_BUFFER_TOO_SMALL;

    const EVP_CIPHER *cipher = key->len == 16 ? EVP_aes_128_gcm() : (key->len == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm());
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int len = 0, ok = ctx != NULL
        && EVP_DecryptInit_ex(ctx, cipher, NULL, NULL, NULL)
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)info->cbNonce, NULL)
        && EVP_DecryptInit_ex(ctx, NULL, NULL, key->secret, info->pbNonce)
        && (info->pbAuthData == NULL || info->cbAuthData == 0 || EVP_DecryptUpdate(ctx, NULL, &len, info->pbAuthData, (int)info->cbAuthData))
        && EVP_DecryptUpdate(ctx, pbOutput, &len, pbInput, cbInput)
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)info->cbTag, info->pbTag);
    int total = len;
    ok = ok && EVP_DecryptFinal_ex(ctx, pbOutput + total, &len) > 0;
    EVP_CIPHER_CTX_free(ctx);
    if (!ok)
    {
        /* No plaintext leaves a failed check. */
        memset(pbOutput, 0, cbOutput);
        return STATUS_AUTH_TAG_MISMATCH;
    }
    *pcbResult = total + len;
    return STATUS_SUCCESS;
}

NTSTATUS BCryptDestroyKey(void *hKey)
{
    key_handle *key = hKey;
    if (key == NULL || key->magic != KEY_MAGIC) return STATUS_INVALID_HANDLE;
    memset(key, 0, sizeof(key_handle));
    free(key);
    return STATUS_SUCCESS;
}

NTSTATUS BCryptCloseAlgorithmProvider(void *hAlgorithm, uint32_t dwFlags)
{
    (void)dwFlags;
    alg_handle *alg = hAlgorithm;
    if (alg == NULL || alg->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
    alg->magic = 0;
    free(alg);
    return STATUS_SUCCESS;
}
