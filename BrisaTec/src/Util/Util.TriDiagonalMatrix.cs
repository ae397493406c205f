/*
 * Stores a tridiagonal matrix as three arrays and solves systems with it by the Thomas algorithm,
 * a forward sweep followed by back substitution. A holds the sub-diagonal, B the main diagonal and
 * C the super-diagonal, each indexed by row.
 */
using System;
using UnityEngine;

namespace BrisaTec.Util
{
	public class TriDiagonalMatrix
	{
		public float[] A, B, C;
		public TriDiagonalMatrix(int n)
		{
			A = new float[n];
			B = new float[n];
			C = new float[n];
		}
		public int Size
		{
			get
			{
				if(A == null)
				{
					return 0;
				}
				return A.Length;
			}
		}
		public float this[int row, int col]
		{
			get
			{
				// d = row - col picks the band: this[1,0] gives d = 1 and reads A[1], while
				// this[0,2] gives d = -2 and reads 0. The checks keep A[0] and C[n-1] out of
				// reach.
				int d = row - col;
				if (d == -1)
				{
                    if (row < 0 || row >= Size - 1)
                    {
						throw new System.ArgumentException("Index violates TridiagonalMatrix constraints.");
                    }
					return C[row];
				}
				else if (d == 0)
				{
					return B[row];
				}
				else if (d == 1)
				{
                    if (row < 1 || row >= Size)
                    {
						throw new System.ArgumentException("Index violates TridiagonalMatrix constraints.");
                    }
					return A[row];
				}
				else
				{
					return 0;
				}
			}
			set
			{
				int d = row - col;
				if (d == -1)
				{
                    if (row < 0 || row >= Size - 1)
                    {
						throw new System.ArgumentException("Index violates TridiagonalMatrix constraints.");
                    }
					C[row] = value;
				}
				else if (d == 0)
				{
					B[row] = value;
				}
				else if (d == 1)
				{
                    if (row < 1 || row >= Size)
                    {
						throw new System.ArgumentException("Index violates TridiagonalMatrix constraints.");
                    }
					A[row] = value;
				}
				else
				{
					// Unlike the getter, a write outside the three bands throws.
					throw new System.ArgumentException("Invalid index.");
				}
			}
		}
		public float[] Solve(float[] d)
		{
			int n = Size;
			if (d.Length != n)
			{
				throw new System.ArgumentException("Argument length mismatch.");
			}

			var cp = new float[n];
			var dp = new float[n];

			//initialize c-prime and d-prime
			cp[0] = C[0] / B[0];
			dp[0] = d[0] / B[0];
			
			for (int i = 1; i < n; i++)
			{
				// Each pivot B[i] - cp[i-1]*A[i] must be nonzero. For B = {2,2}, C[0] = 1, A[1] =
				// 1 and d = {3,3}: cp0 is 0.5, dp0 is 1.5, the pivot is 1.5, dp1 is 1, and back
				// substitution gives x = {1,1}.
				cp[i] = C[i] / (B[i] - cp[i - 1] * A[i]);
				dp[i] = (d[i] - (dp[i - 1] * A[i])) / (B[i] - cp[i - 1] * A[i]);
			}

			// initialize x
			var x = new float[n];

			// solve for x from the bottom up
			x[n - 1] = dp[n - 1];
			for (int i = n - 2; i >= 0; i--)
			{
				x[i] = dp[i] - cp[i] * x[i + 1];
			}

			return x;
		}
	}
}
