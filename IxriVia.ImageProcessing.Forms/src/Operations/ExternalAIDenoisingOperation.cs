/*
 * Denoises an RGB bitmap by sending its linearised planes to a helper executable over anonymous
 * pipes, reading the filtered planes back, then blending with the source by Weight. Networks are
 * the .pb files beside the assembly, and the first one found is used when NetworkName is unset.
 * Each network's result is cached by name in _denoisedImages until SourceChanged clears it, so
 * changing Weight or returning to an earlier network starts no new process. Progress comes from
 * the helper's standard output lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Forms.Operations
{
	internal class ExternalAIDenoisingOperation : BitmapFlexOperation
	{
		[SuppressMessage("ReSharper", "EmptyEnumerator")]
		public static IEnumerable<string> GetAvailableNetworks()
		{
			return Directory.EnumerateFiles(Path.GetDirectoryName(typeof(ExternalAIDenoisingOperation).Assembly.Location), "*.pb").Select(fn => Path.GetFileNameWithoutExtension(fn));
		}

		public override void SourceChanged()
		{
			base.SourceChanged();
			_denoisedImages.Clear();
		}

		public override void Apply()
		{
			// Weight 0 is a pass-through: the source is copied unless source and destination are
			// the same bitmap, and no process is started.
			if (Weight == 0f)
			{
				if (SrcBitmap != null && SrcBitmap != DstBitmap)
				{
					DstBitmap.Assign(SrcBitmap);
				}
				return;
			}

			if (NetworkName == null)
			{
				// First() throws when the assembly folder holds no .pb file.
				NetworkName = GetAvailableNetworks().First();
			}

			if (!_denoisedImages.TryGetValue(NetworkName, out var denoised))
			{
				_denoisedImages[NetworkName] = denoised = RunDnCNN();
			}

			if (Weight >= 1f)
			{
				DstBitmap.Assign(denoised);
			}
			else
			{
				// Between 0 and 1 the result is a weighted average, e.g. Weight 0.25 gives 0.75 of
				// the source plus 0.25 of the denoised image.
				DstBitmap.TakeOver(CombineImagesOperation.WeightedAverage(new[] { GetSource(), denoised }, new[] { 1f - Weight, Weight }));
			}
		}

		private PlanarBitmap RunDnCNN()
		{
			var src = GetSource();
			if (src.PlaneCount != 3)
			{
				throw new Exception("Only RGB color images supported");
			}

			ProgressCallback?.Invoke(0f);

			var linearImage = new PlanarBitmap(src);
			linearImage.SetGamma(1f, true);

			// Four bytes per element, with the three planes back to back, e.g. a plane Size of
			// 1000 gives 4000 bytes per plane and a 12000-byte buffer.
			int planeImageByteSize = linearImage[0].Size * 4;
			var binaryImage = new byte[planeImageByteSize * 3];

			for (int i = 0; i < 3; ++i)
			{
				Buffer.BlockCopy(linearImage[i].Elements, 0, binaryImage, i * planeImageByteSize, planeImageByteSize);
			}

			var proc = new Process();
			proc.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "DeepLearningFilteringTensorFlowNET.exe");
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.RedirectStandardOutput = true;
			proc.StartInfo.CreateNoWindow = true;

			using (proc)
			using (var pipeIn = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
			using (var pipeOut = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
			{
				// The helper receives the client handle it reads the image from, then the one it
				// writes results to, then optionally the quoted network file name with any quotes
				// stripped.
				proc.StartInfo.Arguments = pipeIn.GetClientHandleAsString() + " " + pipeOut.GetClientHandleAsString();
				if (!String.IsNullOrEmpty(NetworkName))
				{
					proc.StartInfo.Arguments += " \"" + NetworkName.Replace("\"", "") + ".pb\"";
				}
				proc.Start();

				var debugSb = new StringBuilder();

				try
				{
					// Sends width, height, then all plane bytes; disposing the writer also closes
					// pipeIn, ending the input.
					using (var writer = new BinaryWriter(pipeIn, Encoding.ASCII, false))
					{
						writer.Write(linearImage.Width);
						writer.Write(linearImage.Height);
						writer.Write(binaryImage);
					}

					var done = 0;
					string line;
					while ((line = proc.StandardOutput.ReadLine()) != null)
					{
						debugSb.AppendLine(line);
						// Only lines that start with a number before "% done" count, since the
						// position must be above 0; reaching 100 stops reading so the result can
						// be fetched from the pipe.
						var percentPosition = line.IndexOf("% done");
						if (percentPosition > 0)
						{
							done = Int32.Parse(line.Substring(0, percentPosition));
							ProgressCallback?.Invoke(done);
							if (done == 100)
							{
								break;
							}
						}
					}

					// Standard output ending before 100 means the helper stopped without
					// finishing.
					if (done < 100)
					{
						throw new Exception("External process failed");
					}

					// Closing the local client handles means a pipe read sees end of stream if the
					// helper exits. They stay open until the helper has reported, since under mono
					// it inherits no handles and opens these copies through /proc.
					pipeIn.DisposeLocalCopyOfClientHandle();
					pipeOut.DisposeLocalCopyOfClientHandle();

					int totalRead = 0;
					// A pipe read can return fewer bytes than asked, so this loops until all three
					// planes are filled, reusing the input buffer; a zero read means the helper
					// closed early.
					while (totalRead < planeImageByteSize * 3)
					{
						int read = pipeOut.Read(binaryImage, totalRead, planeImageByteSize * 3 - totalRead);
						if (read <= 0)
						{
							throw new Exception("External process failed");
						}
						totalRead += read;
					}
					for (int i = 0; i < 3; ++i)
					{
						Buffer.BlockCopy(binaryImage, i * planeImageByteSize, linearImage[i].Elements, 0, planeImageByteSize);
					}

					// Restores the source gamma so the cached image can be blended directly with
					// GetSource().
					linearImage.SetGamma(src.Gamma, true);

					return linearImage;
				}
				catch (OperationCanceledException)
				{
					// On cancellation the helper is killed and the exception passes on unchanged.
					proc.Kill();
					throw;
				}
				catch (Exception e)
				{
					// Any other failure is rethrown with everything the helper printed plus the
					// original error as its message.
					debugSb.AppendLine(proc.StandardOutput.ReadToEnd());
					debugSb.AppendLine(e.ToString());
					throw new Exception(debugSb.ToString());
				}
			}
		}

		private Dictionary<string, PlanarBitmap> _denoisedImages = new Dictionary<string, PlanarBitmap>();
		public string NetworkName;
		public Action<float> ProgressCallback;
		/// <summary>
		/// 1 gives the denoised image alone; values between 0 and 1 blend.
		/// </summary>
		public float Weight = 1f;
	}
}
