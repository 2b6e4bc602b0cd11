! EnhancedSolution: the residual y - A*x of a one-based CSR matrix, accumulated in quadruple
! precision and rounded to double once at the end. Called from SparseMatrix.cs through the
! EnhancedPrecision class (ScriptSolver.cs); every argument comes by reference.
module enhanced_solution
  use iso_c_binding
  implicit none
  integer, parameter :: qp = selected_real_kind(30)
contains

  ! General m x n matrix. tmpvec (2*m+2*n doubles) is the caller's work array; the sums are kept
  ! in local quadruple-precision variables instead.
  subroutine calculate_residual_gen(m, n, pointerB, columns, values, x, y, residual, tmpvec) &
      bind(C, name="CALCULATE_RESIDUAL_GEN")
    integer(c_int), intent(in) :: m, n, pointerB(m + 1), columns(*)
    real(c_double), intent(in) :: values(*), x(n), y(m)
    real(c_double), intent(out) :: residual(m), tmpvec(2 * m + 2 * n)
    integer :: i, k
    real(qp) :: s
    tmpvec = 0
    do i = 1, m
      s = real(y(i), qp)
      do k = pointerB(i), pointerB(i + 1) - 1
        s = s - real(values(k), qp) * real(x(columns(k)), qp)
      end do
      residual(i) = real(s, c_double)
    end do
  end subroutine calculate_residual_gen

  ! Symmetric n x n matrix stored as its upper triangle: each off-diagonal term also counts
  ! mirrored, in the row of its column.
  subroutine calculate_residual_sym(n, pointerB, columns, values, x, y, residual, tmpvec) &
      bind(C, name="CALCULATE_RESIDUAL_SYM")
    integer(c_int), intent(in) :: n, pointerB(n + 1), columns(*)
    real(c_double), intent(in) :: values(*), x(n), y(n)
    real(c_double), intent(out) :: residual(n), tmpvec(4 * n)
    integer :: i, j, k
    real(qp), allocatable :: s(:)
    tmpvec = 0
    s = real(y, qp)
    do i = 1, n
      do k = pointerB(i), pointerB(i + 1) - 1
        j = columns(k)
        s(i) = s(i) - real(values(k), qp) * real(x(j), qp)
        if (j /= i) s(j) = s(j) - real(values(k), qp) * real(x(i), qp)
      end do
    end do
    residual = real(s, c_double)
  end subroutine calculate_residual_sym

end module enhanced_solution
