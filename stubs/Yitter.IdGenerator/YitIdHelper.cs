// 替身：NuGet 在这里不提供 Yitter.IdGenerator 包。本项目只含程序所调用的成员
// （IdGeneratorOptions(workerId)、WorkerIdBitLength、YitIdHelper.SetIdGenerator、YitIdHelper.NextId），
// 按调用方的用法自行实现的小型雪花 ID 生成器，并非原组件。
using System;

namespace Yitter.IdGenerator
{
    /// <summary>
    /// 雪花 ID 生成参数：机器码及其位长。
    /// </summary>
    public class IdGeneratorOptions
    {
        internal readonly ushort WorkerId;

        public IdGeneratorOptions(ushort workerId)
        {
            WorkerId = workerId;
            WorkerIdBitLength = 6;
        }

        /// <summary>机器码位长（1 至 15），机器码须能用这些位表示。</summary>
        public byte WorkerIdBitLength { get; set; }
    }

    /// <summary>
    /// 雪花 ID：毫秒时间戳 | 机器码（WorkerIdBitLength 位）| 序列号（6 位）。
    /// 同一毫秒内序列号用尽时借用下一毫秒，保证 ID 唯一且递增。
    /// </summary>
    public static class YitIdHelper
    {
        /// <summary>
        /// The sequence width is fixed at 6 bits in this stub, unlike Yitter, whose
        /// IdGeneratorOptions also has a settable SeqBitLength.
        /// </summary>
        private const int SeqBitLength = 6;
        private static readonly DateTime BaseTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object Lock = new object();
        private static int _workerId;
        private static int _workerIdBitLength = 6;
        private static long _lastMs = -1;
        private static int _seq;

        /// <summary>
        /// 设置全局生成参数；机器码超出位长可表示的范围时抛出异常，原设置保持不变。
        /// </summary>
        public static void SetIdGenerator(IdGeneratorOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            int bits = options.WorkerIdBitLength;
            if (bits < 1 || bits > 15)
            {
                throw new ArgumentOutOfRangeException("options", "机器码位长必须在 1 至 15 之间");
            }
            if (options.WorkerId >= (1 << bits))
            {
                throw new ArgumentOutOfRangeException("options",
                    "机器码 " + options.WorkerId + " 超出 " + bits + " 位可表示的范围 0 至 " + ((1 << bits) - 1));
            }
            lock (Lock)
            {
                _workerId = options.WorkerId;
                _workerIdBitLength = bits;
            }
        }

        /// <summary>生成下一个 ID。</summary>
        public static long NextId()
        {
            lock (Lock)
            {
                long now = (long)(DateTime.UtcNow - BaseTime).TotalMilliseconds;
                if (now > _lastMs)
                {
                    _lastMs = now;
                    _seq = 0;
                }
                else if (++_seq >= (1 << SeqBitLength))
                {
                    _lastMs++;
                    _seq = 0;
                }
                return (_lastMs << (_workerIdBitLength + SeqBitLength)) | ((long)_workerId << SeqBitLength) | (long)_seq;
            }
        }
    }
}
