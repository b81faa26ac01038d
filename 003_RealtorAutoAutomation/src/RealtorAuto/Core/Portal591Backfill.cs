using System.Security.Cryptography;

namespace RealtorAuto.Core;
